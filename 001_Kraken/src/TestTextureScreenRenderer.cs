/*
 * Shows a texture on a quad, sized so each texture pixel covers one screen pixel under the
 * orthographic camera, and can hide it again.
 */
using UnityEngine;

public class TestTextureScreenRenderer : MonoBehaviour
{
    public Camera camera;

    public Transform quadTransform;
    public Renderer quadRenderer;

    Rect  screenRect;
    Texture texture;

    public void SetTexture(Rect screenRect, Texture tex)
    {
        this.screenRect = screenRect;
        texture = tex;

        quadRenderer.material.mainTexture = tex;

        // This is screen pixels per world unit. A 1080-pixel-high screen with orthographicSize 5
        // gives 108, so a 1920×1080 texture yields a quad about 17.8 by 10 units.
        float unitsPerPixel = Screen.height / 2f / camera.orthographicSize;

        Vector3 quadScale = quadTransform.localScale;
        quadScale.x = texture.width / unitsPerPixel;
        quadScale.y = texture.height / unitsPerPixel;
        quadTransform.localScale = quadScale;

        gameObject.SetActive(true);
    }

    public void ClearTexture()
    {
        gameObject.SetActive(false);

        texture = null;
    }
}
