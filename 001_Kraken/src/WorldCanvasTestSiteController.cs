using UnityEngine;

/// <summary>
/// Put this on each target so the controller finds it through GetComponent.
/// </summary>
public class WorldCanvasTestSiteController : MonoBehaviour, IWorldCanvasTestSite {
    public Transform centerMount;
    private const float canvasToWorldScale = 100f;
}
