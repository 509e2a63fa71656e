// Stand-in for ScrollRectEx (Unity UI Extensions): a ScrollRect inside another scrolling view that hands a drag along the axis it does not scroll to the parent view.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRectEx : ScrollRect
    {
        /// <summary>
        /// The object whose drag handlers get the drags this scroll rect passes on; without one, the nearest handler
        /// above this object.
        /// </summary>
        public GameObject parentScrollRectGameObject;

        [NonSerialized] private bool routeToParent;

        private void DoForParent<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> action) where T : IEventSystemHandler
        {
            if (parentScrollRectGameObject != null)
            {
                ExecuteEvents.Execute(parentScrollRectGameObject, eventData, action);
            }
            else if (transform.parent != null)
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, action);
            }
        }

        public override void OnInitializePotentialDrag(PointerEventData eventData)
        {
            DoForParent(eventData, ExecuteEvents.initializePotentialDrag);
            base.OnInitializePotentialDrag(eventData);
        }

        /// <summary>
        /// A drag mostly along an axis this scroll rect does not scroll belongs to the parent, until it ends.
        /// </summary>
        public override void OnBeginDrag(PointerEventData eventData)
        {
            float x = Mathf.Abs(eventData.delta.x);
            float y = Mathf.Abs(eventData.delta.y);
            routeToParent = (!horizontal && x > y) || (!vertical && y > x);
            if (routeToParent)
            {
                DoForParent(eventData, ExecuteEvents.beginDragHandler);
            }
            else
            {
                base.OnBeginDrag(eventData);
            }
        }

        public override void OnDrag(PointerEventData eventData)
        {
            if (routeToParent)
            {
                DoForParent(eventData, ExecuteEvents.dragHandler);
            }
            else
            {
                base.OnDrag(eventData);
            }
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            if (routeToParent)
            {
                DoForParent(eventData, ExecuteEvents.endDragHandler);
            }
            else
            {
                base.OnEndDrag(eventData);
            }
            routeToParent = false;
        }
    }
}
