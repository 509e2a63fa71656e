// Stand-in for UnityEngine.EventSystems.ExecuteEvents (uGUI): delivers an event to the components of a GameObject that implement a handler interface.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unity's ExecuteEvents also offers GetEventHandler and CanHandleEvent, which this stub lacks.
    /// </summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            T result = data as T;
            if (result == null)
            {
                throw new System.ArgumentException(string.Format("Invalid type: {0} passed to event expecting {1}", data != null ? data.GetType().Name : "null", typeof(T).Name));
            }
            return result;
        }
        private static readonly EventFunction<IPointerDownHandler> s_PointerDownHandler = (handler, eventData) => handler.OnPointerDown(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IPointerUpHandler> s_PointerUpHandler = (handler, eventData) => handler.OnPointerUp(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IPointerClickHandler> s_PointerClickHandler = (handler, eventData) => handler.OnPointerClick(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IInitializePotentialDragHandler> s_InitializePotentialDragHandler = (handler, eventData) => handler.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IBeginDragHandler> s_BeginDragHandler = (handler, eventData) => handler.OnBeginDrag(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IDragHandler> s_DragHandler = (handler, eventData) => handler.OnDrag(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<IEndDragHandler> s_EndDragHandler = (handler, eventData) => handler.OnEndDrag(ValidateEventData<PointerEventData>(eventData));
        private static readonly EventFunction<ISelectHandler> s_SelectHandler = (handler, eventData) => handler.OnSelect(eventData);
        private static readonly EventFunction<IDeselectHandler> s_DeselectHandler = (handler, eventData) => handler.OnDeselect(eventData);
        /// <summary>
        /// Unity also provides pointerEnterHandler, pointerExitHandler, dropHandler and the scroll,
        /// update-selected, move, submit and cancel functions. This stub has none of them, so
        /// Execute can't deliver those events.
        /// </summary>
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get { return s_PointerDownHandler; } }
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get { return s_PointerUpHandler; } }
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return s_PointerClickHandler; } }
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get { return s_InitializePotentialDragHandler; } }
        public static EventFunction<IBeginDragHandler> beginDragHandler { get { return s_BeginDragHandler; } }
        public static EventFunction<IDragHandler> dragHandler { get { return s_DragHandler; } }
        public static EventFunction<IEndDragHandler> endDragHandler { get { return s_EndDragHandler; } }
        public static EventFunction<ISelectHandler> selectHandler { get { return s_SelectHandler; } }
        public static EventFunction<IDeselectHandler> deselectHandler { get { return s_DeselectHandler; } }

        /// <summary>
        /// Handlers of type T on the target: components implementing T that are active and enabled (as the engine only
        /// sends events to those).
        /// </summary>
        private static List<T> GetEventList<T>(GameObject go) where T : IEventSystemHandler
        {
            var results = new List<T>();
            if (go == null || !go.activeInHierarchy)
            {
                return results;
            }
            Component[] components = go.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                if (!(components[i] is T))
                {
                    continue;
                }
                var behaviour = components[i] as Behaviour;
                if (behaviour != null && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                results.Add((T)(object)components[i]);
            }
            return results;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = GetEventList<T>(target);
            for (int i = 0; i < handlers.Count; i++)
            {
                try
                {
                    functor(handlers[i], eventData);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            Transform t = root != null ? root.transform : null;
            while (t != null)
            {
                if (Execute(t.gameObject, eventData, callbackFunction))
                {
                    return t.gameObject;
                }
                t = t.parent;
            }
            return null;
        }
    }
}
