using UnityEngine;
using UnityEngine.UI;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Contains static methods to aid in parsing layout groups and elements.
    /// </summary>
    public static class LayoutGroupExtension
    {
        // Returns the root LayoutGroup for this LayoutGroup.
        public static RectTransform GetLayoutGroupRoot(this LayoutGroup layoutGroup)
        {
            // A transform that is not a RectTransform casts to null here.
            RectTransform layoutGroupTransform = layoutGroup.transform as RectTransform;
            return GetILayoutGroupRoot(layoutGroup, layoutGroupTransform);
        }

        // Accesses a LayoutGroup's root via Interface protocol.
        public static RectTransform GetILayoutGroupRoot(this ILayoutGroup layoutGroupInterface, RectTransform layoutGroupTransform)
        {
            // The root is the last continuous element of the RectTransform's heirarchy.
            RectTransform rootGroup = layoutGroupTransform;
            // Walks upward while the parent also holds an ILayoutGroup. The parent is read before
            // any null check, so the walk needs an ancestor without a layout group above it.
            while ((rootGroup.parent).GetComponent<ILayoutGroup>() != null)
            {
                // A parent that is not a RectTransform casts to null and ends the walk on the next
                // test.
                rootGroup = rootGroup.parent as RectTransform;
            }
            return rootGroup;
        }

        // Returns the root LayoutElement for this LayoutElement.
        public static RectTransform GetLayoutElementRoot(this LayoutElement layoutElement)
        {
            RectTransform layoutElementTransform = layoutElement.transform as RectTransform;
            return GetILayoutElementRoot(layoutElement, layoutElementTransform);
        }

        // Accesses a LayoutElement's root via Interface protocol.
        public static RectTransform GetILayoutElementRoot(this ILayoutElement layoutElementInterface, RectTransform layoutElementTransform)
        {
            // The root is the last continuous element of the RectTransform's heirarchy.
            RectTransform rootElement = layoutElementTransform;
            // Unlike the group walk, this one stops at the first parent with no concrete
            // LayoutGroup component.
            while ((rootElement.parent).GetComponent<LayoutGroup>() != null)
            {
                rootElement = rootElement.parent as RectTransform;
            }
            return rootElement;
        }

        // Copies properties from one ILayoutElement to another.
        public static void CopyFrom(this LayoutElement destination, ILayoutElement source)
        {
            // Copies only the six size values; layout priority and ignoreLayout are left
            // unchanged.
            destination.minWidth = source.minWidth;
            destination.minHeight = source.minHeight;
            destination.preferredWidth = source.preferredWidth;
            destination.preferredHeight = source.preferredHeight;
            destination.flexibleWidth = source.flexibleWidth;
            destination.flexibleHeight = source.flexibleHeight;
        }
    }
}
