using UnityEngine;
using UnityEngine.EventSystems;
using JALMELIO.Utility;


/// <summary>
/// Forwards drops and drop hints of dragged objects to a component implementing IDragonDropAcceptor.
/// </summary>
public class DragonDropAcceptor : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{

    public GameObject acceptor;
    private IDragonDropAcceptor _acceptor;

    /// <summary>
    /// Looks up the component that accepts the drops.
    /// </summary>
    private void Awake()
    {
        // The acceptor object must be assigned in the inspector; if it lacks the interface, every
        // drop and hint below is ignored.
        _acceptor = acceptor.GetComponent(typeof(IDragonDropAcceptor)) as IDragonDropAcceptor;
        if (_acceptor == null) {
            Logging.LogError("DragonDropAcceptor requires a component implementing IDragonDropAcceptor.");
        }
    }


    /// <summary>
    /// Hands the dropped object to the acceptor if it accepts its type.
    /// </summary>
    /// <param name="eventData"></param>
    public void OnDrop(PointerEventData eventData)
    {
        // Only drags that started on a DragonDroppable are handled; other dragged objects are
        // ignored.
        DragonDroppable dropped = eventData.pointerDrag != null ? eventData.pointerDrag.GetComponent<DragonDroppable>() : null;
        if (dropped == null || dropped.Dragging == null) {
            return;
        }
        if (_acceptor != null && _acceptor.AcceptsType(dropped.Dragging.DropType())) {
            // Drop is only called on the dragged item once the acceptor has agreed to its type, so
            // rejected items are never dropped here.
            _acceptor.OnDrop(dropped.Dragging.Drop());
            // The hint is ended after the drop because no pointer exit may follow it.
            _acceptor.EndHint();
        }

    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hints only appear while a drag is in progress, not on plain hover.
        if (eventData.dragging && _acceptor != null) {
            DragonDroppable dropped = eventData.pointerDrag != null ? eventData.pointerDrag.GetComponent<DragonDroppable>() : null;
            if (dropped != null && dropped.Dragging != null && _acceptor.AcceptsType(dropped.Dragging.DropType())) {
                _acceptor.HintDrop();
            }
        }
    }

    /// <summary>
    /// Ends the drop hint when the pointer leaves.
    /// </summary>
    /// <param name="eventData"></param>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (_acceptor != null) {
            // Called on every exit, even if no hint was started, so EndHint must tolerate being
            // called without a matching HintDrop.
            _acceptor.EndHint();
        }
    }

}
