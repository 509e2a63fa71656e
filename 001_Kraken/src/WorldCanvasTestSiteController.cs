using UnityEngine;

/// <summary>
/// Put this on each target so the controller finds it through GetComponent.
/// </summary>
public class WorldCanvasTestSiteController : MonoBehaviour, IWorldCanvasTestSite {
    public Transform centerMount;
    private const float canvasToWorldScale = 100f;

    /// <summary>
    /// The mount's screen point places the canvas and its distance from the camera orders it. The
    /// scale turns canvas units (a hundredth of a world unit) into the pixels one world unit covers
    /// at that distance.
    /// </summary>
    public void GetScreenSpaceValues(Camera camera, out Vector3 center, out Vector3 scale, out float depth) {
        Vector3 screenPoint = camera.WorldToScreenPoint(centerMount.position);
        center = new Vector3(screenPoint.x, screenPoint.y, 0f);
        depth = screenPoint.z;
        float worldUnitsOnScreen = camera.orthographic
            ? 2f * camera.orthographicSize
            : 2f * Mathf.Max(depth, 0.0001f) * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float pixelsPerWorldUnit = camera.pixelHeight / worldUnitsOnScreen;
        scale = Vector3.one * (pixelsPerWorldUnit / canvasToWorldScale);
    }
}
