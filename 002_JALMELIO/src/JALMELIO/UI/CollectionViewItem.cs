/*
 * A pooled slot in a collection view that owns a separate display view object and keeps it placed
 * over itself. SetIndex ties the slot to its collection and index. Assigning DisplayView places
 * the view under the collection's holder, or under a detach parent if one was set. It also asks
 * the collection for a selectable listener, which receives the slot's button. Pressing the button
 * reports the index to the collection, and Clear and Destroy tear the view down and leave the slot
 * unbound with index -1.
 */
using UnityEngine;
using JALMELIO.Extension;
using UnityEngine.UI;

namespace JALMELIO.UI
{
    public class CollectionViewItem : PoolableObject
    {
        private BasePoolableObject _displayView;
        public BasePoolableObject DisplayView
        {
            get
            {
                return _displayView;
            }
            set
            {
                // Reassigning the same view does nothing, so placement and listener lookup happen
                // once per new view.
                if (_displayView != value)
                {
                    _displayView = value;

                    if (_displayView != null)
                    {
                        displayTransform = _displayView.transform as RectTransform;

                        UpdateDisplayViewLocation();

                        if (detachParent != null)
                        {
                            // If a detach parent was set before this view arrived, the view goes
                            // straight under it and is aligned by UpdateDetach. The
                            // UpdateDisplayViewLocation call above does nothing in that case.
                            displayTransform.SetParentRectStays(detachParent);
                            UpdateDetach();
                        }

                        if (parentCollection != null)
                        {
                            // Needs SetIndex to have run first; without a parent collection the
                            // view gets no listener.
                            selectableListener = parentCollection.GetSelectableUser(_displayView);

                            if (selectableListener != null)
                            {
                                selectableListener.SetSelectableComponent(button);
                            }
                        }
                    }
                    else
                    {
                        displayTransform = null;

                        if (selectableListener != null)
                        {
                            selectableListener.SetSelectableComponent(null);
                        }
                        selectableListener = null;
                        detachParent = null;
                    }
                }
            }
        }

        public string reuseIdentifier;

        private RectTransform _rectTransform;
        public RectTransform rectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    _rectTransform = gameObject.transform as RectTransform;
                }

                return _rectTransform;
            }
            // The setter is empty, so assignments are ignored and the getter keeps returning the
            // cached cast of this object's transform.
            private set
            {

            }
        }

        private LayoutElement _layoutElement;
        public LayoutElement layoutElement
        {
            get
            {
                if (_layoutElement == null)
                {
                    _layoutElement = gameObject.GetComponent<LayoutElement>();

                    if (_layoutElement == null)
                    {
                        // Added on first access when absent, so reading this property guarantees
                        // the component exists.
                        _layoutElement = gameObject.AddComponent<LayoutElement>();
                    }
                }

                return _layoutElement;
            }
        }

        #region Temporary Item Variables
        private RectTransform normalParent;

        private RectTransform detachParent;

        private Button button;

        private CollectionView parentCollection;
        public int index;
        #endregion


        public RectTransform displayTransform;
        public ISelectableListener selectableListener;


        override public void Setup()
        {
            base.Setup();
            // Listener wiring happens only when the button is first looked up, so repeated Setup
            // calls on a reused pooled item don't stack OnPressed handlers. Added buttons get no
            // visual transition.
            if (button == null)
            {
                button = GetComponent<Button>();

                if (button == null)
                {
                    button = gameObject.AddComponent<Button>();
                    button.transition = Selectable.Transition.None;
                }

                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnPressed);
            }
        }

        public void UpdateDisplayViewLocation()
        {
            if (detachParent == null && DisplayView != null)
            {
               // Reparenting keeps the world position and is skipped when the view is already
               // under the holder.
               if (displayTransform.parent != normalParent)
                {
                    displayTransform.SetParent(normalParent, true);
                }
                displayTransform.CopyFromLocal(rectTransform);
            }
        }

        public void SetIndex(CollectionView parentCollection, int index)
        {
            this.parentCollection = parentCollection;
            // parentCollection is dereferenced here, so it must not be null; its
            // childTransformHolder is where undetached display views live.
            this.normalParent = parentCollection.childTransformHolder;
            this.index = index;
        }

        override public bool Destroy()
        {
            Clear();

            // An index of -1 makes OnPressed ignore presses until SetIndex binds the slot again.
            index = -1;

            parentCollection = null;

            return base.Destroy();
        }

        public void Clear()
        {
            if (DisplayView != null)
            {
                // The view is moved back under its normal parent before it is destroyed.
                Detach(null);

                DisplayView.Destroy();
                DisplayView = null;
                displayTransform = null;

                if (selectableListener != null)
                {
                    selectableListener.SetSelectableComponent(null);
                }
                selectableListener = null;
            }
        }

        public void Detach(Transform target)
        {
            if (target != null)
            {
                detachParent = target as RectTransform;

                if (DisplayView != null)
                {
                    displayTransform.SetParentRectStays(detachParent);
                }
            }
            else if (detachParent != null)
            {
                // Passing null reattaches: the view returns under the normal holder and is
                // realigned to this slot.
                detachParent = null;
                UpdateDisplayViewLocation();
            }
        }

        public void UpdateDetach()
        {
            // Acts only while the slot is detached and holds a view.
            if (detachParent != null && DisplayView != null)
            {
                displayTransform.CopyFromWorld(rectTransform);
            }
        }

        public void OnPressed()
        {
            // Unbound or destroyed slots, whose index is -1, ignore presses.
            if (index >= 0)
            {
                parentCollection.SetSelection(index);
            }
        }
    }
}
