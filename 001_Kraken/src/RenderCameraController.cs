/*
 * Renders one frame of an off-screen camera into a screen-sized RenderTexture on demand. Awake
 * creates the texture with a 16-bit depth buffer and disables the camera, so Unity never renders
 * it automatically. RefreshRender copies the pose, field of view and clip planes of the active
 * city or realm camera, checking the city first, and renders once. If neither camera is active, it
 * renders with its last pose.
 */
using UnityEngine;

/// <summary>
/// Handles rendering for domed backdrops in the city and realm
/// </summary>
public class RenderCameraController : SingletonBehaviour<RenderCameraController>
{
    public RenderTexture texture { get; private set; }

    private Camera renderCamera;

    private Camera cityCamera;
    private Camera realmCamera;

    private void Awake()
    {
        renderCamera = GetComponent<Camera>();
        
        // Sized to the screen once at Awake; later resolution changes do not resize it.
        texture = new RenderTexture(Screen.width, Screen.height, 16);
        renderCamera.targetTexture = texture;

        // Disable the camera so that Unity doesn't automatically render the render texture!
        renderCamera.enabled = false;

        // Sets the singleton instance so other code can reach the texture and RefreshRender.
        SingletonBehaviour<RenderCameraController>.Instance = this;
    }

    public void RefreshRender()
    {
        Camera refCamera = null;
        if (cityCamera.gameObject.activeSelf)
        {
            refCamera = cityCamera;
        }
        else if (realmCamera.gameObject.activeSelf)
        {
            refCamera = realmCamera;
        }

        if (refCamera != null)
        {
            gameObject.transform.position = refCamera.transform.position;
            gameObject.transform.rotation = refCamera.transform.rotation;
            renderCamera.fieldOfView = refCamera.fieldOfView;
            renderCamera.nearClipPlane = refCamera.nearClipPlane;
            renderCamera.farClipPlane = refCamera.farClipPlane;
        }

        renderCamera.Render();
    }
}
