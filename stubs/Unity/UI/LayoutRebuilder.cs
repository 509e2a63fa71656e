// Stand-in for UnityEngine.UI.LayoutRebuilder (uGUI): runs the layout passes (sizes up from the children, then placement down from the root) over a RectTransform subtree when asked.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        private static List<T> EnabledComponents<T>(RectTransform rect) where T : class
        {
            var result = new List<T>();
            var components = rect.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                var item = components[i] as T;
                if (item == null)
                {
                    continue;
                }
                var behaviour = components[i] as Behaviour;
                if (behaviour != null && !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                result.Add(item);
            }
            return result;
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputHorizontal());
            PerformLayoutControl(layoutRoot, c => c.SetLayoutHorizontal());
            PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputVertical());
            PerformLayoutControl(layoutRoot, c => c.SetLayoutVertical());
        }

        /// <summary>
        /// Sizes are found bottom-up: a layout group's children are calculated before the group.
        /// </summary>
        private static void PerformLayoutCalculation(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return;
            }
            List<ILayoutElement> elements = EnabledComponents<ILayoutElement>(rect);
            if (elements.Exists(e => e is ILayoutGroup))
            {
                for (int i = 0; i < rect.childCount; i++)
                {
                    PerformLayoutCalculation(rect.GetChild(i) as RectTransform, action);
                }
            }
            for (int i = 0; i < elements.Count; i++)
            {
                action(elements[i]);
            }
        }

        /// <summary>
        /// Placement goes top-down: a rect's own fitters first, then its layout groups, then its children.
        /// </summary>
        private static void PerformLayoutControl(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return;
            }
            List<ILayoutController> controllers = EnabledComponents<ILayoutController>(rect);
            if (controllers.Count == 0)
            {
                return;
            }
            for (int i = 0; i < controllers.Count; i++)
            {
                if (controllers[i] is ILayoutSelfController)
                {
                    action(controllers[i]);
                }
            }
            for (int i = 0; i < controllers.Count; i++)
            {
                if (!(controllers[i] is ILayoutSelfController))
                {
                    action(controllers[i]);
                }
            }
            for (int i = 0; i < rect.childCount; i++)
            {
                PerformLayoutControl(rect.GetChild(i) as RectTransform, action);
            }
        }

        /// <summary>
        /// The engine rebuilds the outermost layout group above the rect at its next canvas update; with no canvas
        /// update here it is rebuilt at once.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }
            RectTransform layoutRoot = rect;
            while (true)
            {
                var parent = layoutRoot.parent as RectTransform;
                if (parent == null || EnabledComponents<ILayoutGroup>(parent).Count == 0)
                {
                    break;
                }
                layoutRoot = parent;
            }
            ForceRebuildLayoutImmediate(layoutRoot);
        }
    }
}
