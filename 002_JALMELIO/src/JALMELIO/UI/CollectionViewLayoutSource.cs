/*
 * Base for layout strategies: Initialize stores the collection, LayoutView places one item at its
 * index, and FinalizeLayout is an empty hook to override.
 */
using UnityEngine;

namespace JALMELIO.UI
{
    public abstract class CollectionViewLayoutSource : MonoBehaviour 
    {
        protected CollectionView collectionView;

        public void Initialize(CollectionView collectionView)
        {
            this.collectionView = collectionView;
        }

        public abstract void LayoutView(CollectionViewItem viewItem, int index);

        public virtual void FinalizeLayout()
        {

        }
    }
}
