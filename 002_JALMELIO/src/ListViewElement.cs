/*
 * Sizes a list element through its LayoutElement. Setup copies layout values from a
 * ListViewElementData, and GetSize reports each dimension as the preferred value if positive, else
 * the minimum if positive, else the RectTransform's anchor span.
 */
using UnityEngine;
using UnityEngine.UI;

public class ListViewElement : MonoBehaviour {

	public class ListViewElementData {
		/// <summary>
		/// LayoutElement treats negative values as unset, so these defaults leave the element
		/// unconstrained.
		/// </summary>
		public float minWidth = -1;
		public float minHeight = -1;
		public float preferredWidth = -1;
		public float preferredHeight = -1;
		public float flexibleWidth = 0;
		public float flexibleHeight = 0;
	}

	public virtual void Setup(object data) {
		// data must be a ListViewElementData; anything else makes args null, and the copy below
		// throws when a LayoutElement is present.
		ListViewElementData args = data as ListViewElementData;
		LayoutElement element = gameObject.GetComponent<LayoutElement>();
		if (element != null) {
			element.minHeight = args.minHeight;
			element.minWidth = args.minWidth;
			
			element.preferredHeight = args.preferredHeight;
			element.preferredWidth = args.preferredWidth;
			
			element.flexibleHeight = args.flexibleHeight;
			element.flexibleWidth = args.flexibleWidth;
		}
	}

	public virtual Rect GetSize(object data) {
		LayoutElement element = GetComponent<LayoutElement>();
		RectTransform rtf = transform as RectTransform;

		// Example: preferredHeight -1, minHeight 40, preferredWidth 0, minWidth 0 and x anchors
		// 0.2 to 0.5 give height 40 and width 0.3; x and y stay 0. The anchor fallback is a
		// fraction of the parent, not a pixel size.
		Rect size = new Rect(0,0,0,0);
		if (element == null) {
			size.width = Mathf.Abs(rtf.anchorMax.x - rtf.anchorMin.x);
			size.height = Mathf.Abs(rtf.anchorMax.y - rtf.anchorMin.y);
		} else {
			if (element.preferredHeight > 0) {
				size.height = element.preferredHeight;
			} else if ( element.minHeight > 0) {
				size.height = element.minHeight;
			} else {
				size.height = Mathf.Abs(rtf.anchorMax.y - rtf.anchorMin.y);
			}

			if (element.preferredWidth > 0) {
				size.width = element.preferredWidth;
			} else if (element.minWidth > 0) {
				size.width = element.minWidth;
			} else {
				size.width = Mathf.Abs(rtf.anchorMax.x - rtf.anchorMin.x);
			}
		}
		
		return size;
	}
}
