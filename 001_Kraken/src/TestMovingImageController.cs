/*
 * Moves this RectTransform while it is dragged, so that its pivot follows the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TestMovingImageController : MonoBehaviour, IDragHandler
{
    RectTransform rectTransform;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    void IDragHandler.OnDrag(PointerEventData eventData)
    {
        Vector3 screenPoint, worldPoint;

        screenPoint = eventData.position;

        // Projects the screen point onto the rect's plane using the press camera. If the ray
        // misses that plane, the position is left unchanged.
        if(RectTransformUtility.ScreenPointToWorldPointInRectangle(
            rectTransform, screenPoint, eventData.pressEventCamera, out worldPoint))
            rectTransform.position = worldPoint;
    }
}
