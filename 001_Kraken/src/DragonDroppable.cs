using UnityEngine;
using UnityEngine.EventSystems;
using JALMELIO.Utility;


/// <summary>
/// Forwards drag events to a component implementing IDragonDroppable.
/// </summary>
public class DragonDroppable : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public IDragonDroppable Droppable { get; private set;}
    /// <summary>
    /// Set at drag start from the droppable's Drag result; it stays set after the drag ends until
    /// the next drag replaces it.
    /// </summary>
    public IDragonDroppable Dragging { get; private set;}

    /// <summary>
    /// Looks up the component that can be dragged.
    /// </summary>
    private void Awake()
    {
        Droppable = GetComponent(typeof(IDragonDroppable)) as IDragonDroppable;
        if (Droppable == null) {
            Logging.LogError("DragonDroppable requires a component implementing IDragonDroppable.");
        }
    }

    /// <summary>
    /// Starts dragging from the current position.
    /// </summary>
    /// <param name="eventData"></param>
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Passes the object's world position and the pointer's screen position so the drag can
        // keep the grab offset.
        Dragging = Droppable.Drag(transform.position, eventData.position);
    }

    /// <summary>
    /// Moves the dragged object with the pointer.
    /// </summary>
    /// <param name="eventData"></param>
    public void OnDrag(PointerEventData eventData)
    {
        // Drag may return null, in which case moves and release are skipped.
        if (Dragging != null) Dragging.UpdatePosition(eventData.position);
    }

    /// <summary>
    /// Releases the dragged object.
    /// </summary>
    /// <param name="eventData"></param>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (Dragging != null) Dragging.Release();
    }
}
