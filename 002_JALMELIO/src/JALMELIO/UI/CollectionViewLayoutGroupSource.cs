using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Extension;

namespace JALMELIO.UI {
	/// <summary>
	/// Arranges items with the ILayoutGroup on this object; with no group every call does nothing.
	/// </summary>
	public class CollectionViewLayoutGroupSource : CollectionViewLayoutSource {
		protected ILayoutGroup layoutGroup;
		protected RectTransform layoutTransform;
		protected RectTransform layoutRoot;

		private void Awake() {
			//basic setup of layout group
			this.layoutGroup = this.GetComponent<ILayoutGroup>();
			if (this.layoutGroup != null) {
				this.layoutTransform = this.gameObject.transform as RectTransform;
			}
		}

		public override void LayoutView(CollectionViewItem viewItem, int index) {
			//if using layout group. parent the item and arrange them. 
			if (this.layoutTransform != null) {
				//parent the item to the correct panel
				if (viewItem.rectTransform.parent != this.layoutTransform) {
					viewItem.transform.SetParent(this.layoutTransform);
				}
				//add layout element
				ILayoutElement prefabLayoutElement = this.collectionView.GetItemLayout(index);
				if (prefabLayoutElement != null) {
					viewItem.layoutElement.CopyFrom(prefabLayoutElement); //i dont think setting min size overrides preferred
				}
				// Sibling order matches data index, so the layout group places items in data
				// order.
				viewItem.rectTransform.SetSiblingIndex(index);
			}
		}

		public override void FinalizeLayout() {
			base.FinalizeLayout();
			//if using layout group... trigger layout group rebuild to arrange the new items in the group
			if (this.layoutTransform != null) {
				if (this.layoutRoot == null) {
					// The root is looked up once and reused, since the hierarchy is expected to
					// stay the same.
					this.layoutRoot = this.layoutGroup.GetILayoutGroupRoot(this.layoutTransform);
				}
				// Forced now so item rects are final before UpdateViews runs its visibility
				// checks.
				LayoutRebuilder.ForceRebuildLayoutImmediate(this.layoutRoot);
			}
		}
	}
}
