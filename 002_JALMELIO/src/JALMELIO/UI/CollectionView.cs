using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using JALMELIO.Extension;

namespace JALMELIO.UI {
	/// <summary>
	/// Virtualized list: one CollectionViewItem per data index, but only items whose rect
	/// intersects the clipping area hold a DisplayView when reuseRows is on.
	/// </summary>
	public class CollectionView : UIBehaviour {
		[Header("Components")]
		public ScrollRect scrollArea;
		public RectTransform clippingAreaTransform;
		public CollectionViewLayoutSource layoutSource;
		[Header("Data components")]
		public CollectionViewReusePool[] reuseSources;
		public bool reuseRows = false;
		public bool solidSelection = true;
		public RectTransform childTransformHolder;

		//private vars
		protected bool inUpdate = false;
		protected bool isSetup = false;
		protected Bounds clippingAreaBounds = default(Bounds);
		protected bool clippingAreaBoundsDirty = true;
		protected Bounds reusedViewBounds = default(Bounds);

		protected ILayoutElement clippingAreaLayoutElement;

		protected ObjectPool collectionItemPool;

		protected List<ICollectionViewPoolSource> reuseSourceList = new List<ICollectionViewPoolSource>();

		protected ICollectionViewDataSource dataSource;
		protected int itemCount;
		protected List<CollectionViewItem> viewItems;
		public Dictionary<BasePoolableObject, ISelectableListener> selectableListenerMap;

		protected override void Awake() {
			base.Awake();
			this.SetupView();
		}

		/// <summary>
		/// Runs from Awake and again from OnDataSetChanged, so the isSetup guard keeps the holder
		/// and pool from being created twice.
		/// </summary>
		private void SetupView() {
			if (this.isSetup) return;
			this.isSetup = true;

			//make reuse source list
			for (int i = 0; i < this.reuseSources.Length; i++) {
				var source = this.reuseSources[i];
				// Inspector entries without a name or pool are skipped, since they could never
				// match a reuse identifier.
				if (string.IsNullOrEmpty(source.reuseName) || source.objectPool == null) continue;
				this.reuseSourceList.Add(source);
			}

			//start with no views
			this.viewItems = new List<CollectionViewItem>();
			this.selectableListenerMap = new Dictionary<BasePoolableObject, ISelectableListener>();
			//if no clipping area reference it, try to use the scroll areas transform
			if (this.clippingAreaTransform == null) {
				// Throws if neither clippingAreaTransform nor scrollArea is assigned.
				this.clippingAreaTransform = this.scrollArea.transform as RectTransform;
			}
			if (this.clippingAreaTransform != null) {
				this.clippingAreaLayoutElement = this.clippingAreaTransform.gameObject.GetComponent<ILayoutElement>();
			}

			//containter 
			this.childTransformHolder = (new GameObject("Collection View Items")).AddComponent<RectTransform>();
			this.childTransformHolder.SetParent(this.transform, false);
			// ignoreLayout keeps the holder out of any layout group on this object, so it does not
			// take a slot beside real items.
			this.childTransformHolder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
			this.childTransformHolder.anchorMin = Vector2.zero;
			this.childTransformHolder.anchorMax = Vector2.one;
			this.childTransformHolder.sizeDelta = Vector2.one;

			//object pooler for collection items
			var collectionPool = new GameObject("CollectionItemPool");
			// The pool object starts inactive so adding ObjectPool and configuring pooledObject
			// happens before its Awake or OnEnable can run.
			collectionPool.SetActive(false);
			this.collectionItemPool = collectionPool.AddComponent<ObjectPool>();
			this.collectionItemPool.transform.SetParent(this.transform.parent, false);
			this.collectionItemPool.pooledObject = new GameObject("CollectionItem");
			this.collectionItemPool.pooledObject.gameObject.AddComponent<RectTransform>().SetParent(this.transform.parent, false);
			this.collectionItemPool.pooledObject.AddComponent<CollectionViewItem>().reparentOnReturn = false;
			if (this.solidSelection) {
				this.collectionItemPool.pooledObject.gameObject.AddComponent<CanvasRaycastTarget>();
			}
			// The template stays inactive so it never renders or takes raycasts itself.
			this.collectionItemPool.pooledObject.SetActive(false);
			this.collectionItemPool.grows = true;
			collectionPool.SetActive(true);

			if (this.scrollArea != null) this.scrollArea.onValueChanged.AddListener(this.OnLayoutMoved);
		}


		public void SetDataSource(ICollectionViewDataSource source) {
			this.dataSource = source;
			//if null clean
			if (source == null) {
				this.Clean();
			}
		}

		public void AddReuseSource(ICollectionViewPoolSource reuseSource) {
			if (reuseSource != null) {
				this.reuseSourceList.Add(reuseSource);
			}
		}

		protected override void OnRectTransformDimensionsChange() {
			base.OnRectTransformDimensionsChange();
			this.clippingAreaBoundsDirty = true;
			// The inUpdate check stops a resize caused by UpdateViews from re-entering it.
			if (!this.inUpdate) this.UpdateViews(true);
		}

		public ILayoutElement GetItemLayout(int index) {
			ILayoutElement found = null;
			var identifier = this.dataSource.GetReuseIdentifier(index);
			// First source that knows the identifier wins, so order in reuseSourceList decides
			// which pool wins a duplicate name.
			for (int i = this.reuseSourceList.Count, j = 0; j < i; j++) {
				if (this.reuseSourceList[j].GetLayoutElement(identifier, out found)) {
					break;
				}
			}
			return found;
		}

		public GameObject GetItemInstance(int index, string reuseIdentifier) {
			GameObject result = null;
			//last viewed item has same identifier as this one. probably inside the view bounds.
			if (this.viewItems[index].reuseIdentifier == reuseIdentifier && this.viewItems[index].DisplayView != null) {
				result = this.viewItems[index].DisplayView.gameObject;
			}
			else {
				//iterate over reuse sources
				for (int i = this.reuseSourceList.Count, j = 0; j < i; j++) {
					result = this.reuseSourceList[j].GetReusableItem(reuseIdentifier);
					if (result != null) {
						break;
					}
				}
			}
			return result;
		}

		public void DetachItem(int index, Transform newParent) {
			// Negative indexes are not rejected here and would throw on the list access.
			if (index < this.itemCount) {
				var viewItem = this.viewItems[index];
				viewItem.Detach(newParent);
			}
		}

		public RectTransform GetItemRect(int index) {
			if (index < this.itemCount) {
				var viewItem = this.viewItems[index];
				return viewItem.rectTransform;
			}
			return null;
		}

		public void SetSelection(int index) {
			if (index < this.itemCount) {
				if (this.dataSource != null) this.dataSource.OnItemSelected(index);
			}
		}

		public void OnLayoutMoved(Vector2 offset) {
			if (!this.inUpdate) this.UpdateViews(false);
		}

		/// <summary>
		/// Rebuilds every item from scratch: pooled items are reset, then one item per data index
		/// is laid out before views are filled.
		/// </summary>
		public void OnDataSetChanged() {
			this.SetupView();

			this.inUpdate = true;

			this.collectionItemPool.Reset();
			this.viewItems.Clear();

			//setup layout
			this.layoutSource.Initialize(this);

			//for each data item
			this.itemCount = this.dataSource.GetItemCount();
			for (int i = 0; i < this.itemCount; i++) {
				//create a new collection view item
				var view = this.collectionItemPool.GetObject<CollectionViewItem>();
				view.SetIndex(this, i);
				this.viewItems.Add(view);
				//layout each view in
				this.layoutSource.LayoutView(view, i);
			}

			//call finalze layout
			this.layoutSource.FinalizeLayout();


			//in line like this cause layouts are compound types that need at least one frame to function
			this.UpdateViews(true);
		}

		public void Clean() {
			// Loops over itemCount, not viewItems.Count, so both must stay equal for every item to
			// be destroyed.
			for (int i = 0; i < this.itemCount; i++) {
				var viewItem = this.viewItems[i];
				viewItem.Destroy();
			}
			// The listener cache is keyed by display view, so it is cleared with the items to drop
			// stale entries.
			selectableListenerMap.Clear();
			this.viewItems.Clear();
			this.itemCount = 0;
		}

		/// <summary>
		/// getData true refetches content for views that already exist; false only repositions
		/// them, as for scrolling.
		/// </summary>
		protected void UpdateViews(bool getData) {
			this.inUpdate = true;
			//optimizing the collection view by reusing the collection view items occupying the same index.
			if (this.reuseRows) {
				//for each view. hide ones that are already created and are no longer visible
				for (int i = 0; i < this.itemCount; i++) {
					var viewItem = this.viewItems[i];
					if (viewItem.DisplayView != null && !this.IsVisible(viewItem) && this.reuseRows) {
						viewItem.Clear();
					}
				}
			}

			//for each data item
			for (int i = 0; i < this.itemCount; i++) {
				var viewItem = this.viewItems[i];
				//dont need to get data or update the layout because no changes are detected in a bounds check
				if (this.reuseRows && !this.IsVisible(viewItem)) continue;

				string newIdentifier = this.dataSource.GetReuseIdentifier(i);
				//for each reuse index
				if (viewItem.reuseIdentifier != newIdentifier) {
					// A different identifier means a different prefab type, so the old view is
					// released before a new one is taken.
					viewItem.Clear();
				}

				//view item has no data. create it from reusable object
				if (viewItem.DisplayView == null) {
					viewItem.reuseIdentifier = newIdentifier;
					viewItem.DisplayView = this.dataSource.GetItemAt(i);
				}
				else {
					//fetch new data from data source
					if (getData) {
						viewItem.DisplayView = this.dataSource.GetItemAt(i);
					}
					//update location of view from view offset
					viewItem.UpdateDisplayViewLocation();
				}

				//expensive... try to only run once on creation? async?
				viewItem.UpdateDetach();
			}
			this.inUpdate = false;
		}

		public BasePoolableObject GetItemAt(int index) {
			if (index >= 0 && index < this.itemCount) {
				return this.viewItems[index].DisplayView;
			}
			return null;
		}

		protected bool IsVisible(CollectionViewItem viewItem) {
			//recalculating the clipping mask can be done per dimension change... 
			if (this.clippingAreaBoundsDirty) {
				//scroll area hidden or not initialize... cheese
				if (this.clippingAreaLayoutElement != null) {
					// A zero size means layout has not run yet, so one rebuild is forced to get
					// real bounds.
					if (this.clippingAreaTransform.rect.size == Vector2.zero) {
						LayoutRebuilder.ForceRebuildLayoutImmediate(this.clippingAreaLayoutElement.GetILayoutElementRoot(this.clippingAreaTransform)); //ensure correct bounds
					}
				}
				// Size is set to zero before the center so Encapsulate grows from the min corner
				// to the max corner in world space.
				this.clippingAreaBounds.size = Vector3.zero;
				this.clippingAreaBounds.center = this.clippingAreaTransform.TransformPoint(this.clippingAreaTransform.rect.min);
				this.clippingAreaBounds.Encapsulate(this.clippingAreaTransform.TransformPoint(this.clippingAreaTransform.rect.max));
			}
			//calculate the reused bounds for the next view item
			this.reusedViewBounds.size = Vector3.zero;
			this.reusedViewBounds.center = viewItem.rectTransform.TransformPoint(viewItem.rectTransform.rect.min);
			this.reusedViewBounds.Encapsulate(viewItem.rectTransform.TransformPoint(viewItem.rectTransform.rect.max));

			// Bounds are compared in world space, so any scale or rotation between item and clip
			// area is accounted for.
			return this.clippingAreaBounds.Intersects(this.reusedViewBounds);
		}


		public void SetClippingAreaTransform(RectTransform rectTransform) {
			this.clippingAreaTransform = rectTransform;
			if (this.clippingAreaTransform != null) {
				this.clippingAreaLayoutElement = this.clippingAreaTransform.gameObject.GetComponent<ILayoutElement>();
			}
			else {
				this.clippingAreaLayoutElement = null;
			}
		}

		public ISelectableListener GetSelectableUser(BasePoolableObject displayView) {			
			ISelectableListener result = null;
			//cache the selectable to remove the need for GetComponent call every update

			//get selectable from map
			if (!this.selectableListenerMap.TryGetValue(displayView, out result)) {
				//no selectable in map get component and cache it
				result = displayView.GetComponent<ISelectableListener>();
				this.selectableListenerMap[displayView] = result;
			}

			return result;
		}
	}

	/// <summary>
	/// A struct, so the layout cache is written into whichever copy the method runs on; an array
	/// element copied out keeps its own cache.
	/// </summary>
	[Serializable]
	public struct CollectionViewReusePool : ICollectionViewPoolSource {
		public string reuseName;
		public ObjectPool objectPool;

		//cache the layout element
		private bool layoutCached;
		private ILayoutElement layoutElement;

		public GameObject GetReusableItem(string reuseId) {
			if (this.reuseName == reuseId) {
				return this.objectPool.GetObject();
			}
			return null;
		}

		public bool GetLayoutElement(string reuseId, out ILayoutElement outElement) {
			if (this.reuseName == reuseId) {
				//cache the layout element
				if (!this.layoutCached) {
					this.layoutElement = this.objectPool.pooledObject.GetComponent<ILayoutElement>();
					this.layoutCached = true;
				}
				outElement = this.layoutElement;
				return true;
			}
			outElement = null;
			return false;
		}

	}
}
