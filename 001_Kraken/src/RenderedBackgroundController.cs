/*
 * Gives this object a RawImage showing the render camera's texture, and asks that camera to
 * re-render whenever the object is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class RenderedBackgroundController : MonoBehaviour
{
    void Start()
    {
        gameObject.AddComponent<CanvasRenderer>();

        var rawImage = gameObject.AddComponent<RawImage>();
        rawImage.texture = RenderCameraController.Instance.texture;
    }

    void OnEnable()
    {
        RenderCameraController.Instance.RefreshRender();
    }
}
