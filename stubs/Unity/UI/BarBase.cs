// Stand-in for what uGUI's Slider and Scrollbar share: a bar laid along one of four directions, dragged with the left button.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Maps the direction to an axis (0 horizontal, 1 vertical) and a reverse flag; left-button
    /// drags start without a threshold.
    /// </summary>
    public abstract class BarBase : Selectable, IInitializePotentialDragHandler
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;

        protected int Axis
        {
            get { return (m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft) ? 0 : 1; }
        }

        protected bool ReverseValue
        {
            get { return m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom; }
        }

        protected bool MayDrag(PointerEventData eventData)
        {
            return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            eventData.useDragThreshold = false;
        }
    }
}
