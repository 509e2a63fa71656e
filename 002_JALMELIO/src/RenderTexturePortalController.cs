/*
 * Shows a camera's output in a RawImage. On enable, it takes a pooled temporary render texture
 * sized from the image's pixel-adjusted rect, or from positive width and height overrides. It
 * makes that texture the camera's target and the image's texture, and on disable it returns the
 * texture to the pool.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class RenderTexturePortalController : UIBehaviour
{
    public Camera portalCamera;

    public int widthOverride;
    public int heightOverride;
    public RenderTextureFormat format;
    public int depthBuffer = 32;

    private RenderTexture renderTexture;

    protected override void OnEnable()
    {
        base.OnEnable();
        GetRenderTexture();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        ReleaseRenderTexture();
    }

    private void GetRenderTexture()
    {
        RawImage rawImage = GetComponent<RawImage>();
        if (rawImage == null)
        {
            return;
        }

        Rect imageRect = rawImage.GetPixelAdjustedRect();
        // A zero or negative override falls back to the rect size, cut to whole pixels.
        int width = widthOverride > 0 ? widthOverride : (int)imageRect.width;
        int height = heightOverride > 0 ? heightOverride : (int)imageRect.height;

        if (renderTexture != null && renderTexture.width != width && renderTexture.height != height)
        {
            return;
        }

        ReleaseRenderTexture();
        renderTexture = RenderTexture.GetTemporary(width, height, depthBuffer, format);
        portalCamera.targetTexture = renderTexture;
        rawImage.texture = renderTexture;
    }

    private void ReleaseRenderTexture()
    {
        if (renderTexture != null)
        {
            RenderTexture.ReleaseTemporary(renderTexture);
            // Clearing the field makes a second release do nothing.
            renderTexture = null;
        }
    }
}
