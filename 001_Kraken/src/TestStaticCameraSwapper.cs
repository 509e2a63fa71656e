/*
 * Swaps a live camera for a still image. Going static renders one frame into a screen-sized
 * texture, deactivates this camera's GameObject and hands the texture to screenRenderer. Going
 * live hides that image and reactivates the camera. Time scale is saved on going static and
 * restored on going live.
 */
using UnityEngine;

public class TestStaticCameraSwapper : MonoBehaviour
{
    public TestTextureScreenRenderer screenRenderer;

    public bool freezeTime;

    Camera camera;

    bool rendering;

    int width;
    int height;

    Rect screenRect;
    RenderTexture rt;

    float prevTimeScale = 1f;

    void Awake()
    {
        camera = GetComponent<Camera>();

        // Records the starting state so the first Toggle goes the right way.
        rendering = gameObject.activeInHierarchy;

        width = Screen.width;
        height = Screen.height;
        screenRect = new Rect(0, 0, width, height);

        // Screen size is read only once, so the texture keeps the resolution in effect at Awake.
        rt = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32);
    }

    public void Toggle()
    {
        if( rendering )
            DisableRendering();
        else
            EnableRendering(); 
    }

    void EnableRendering()
    {
        rendering = true;

        screenRenderer.ClearTexture();

        gameObject.SetActive(true);

        Time.timeScale = prevTimeScale;
    }

    void DisableRendering()
    {
        rendering = false;

        // Render must run while targetTexture is set; clearing it afterwards sends the camera's
        // output back to the screen.
        camera.targetTexture = rt;
        camera.Render();
        camera.targetTexture = null;

        gameObject.SetActive(false);

        screenRenderer.SetTexture(screenRect, rt);

        prevTimeScale = Time.timeScale;

        if(freezeTime)
        {
            // this is the only safe way to 'stop' all rendering, but obviously disables all physics forever
            Time.timeScale = 0;
        }
    }
}
