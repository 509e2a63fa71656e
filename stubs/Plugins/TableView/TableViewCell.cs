// Stand-in for Tacticsoft's uGUI TableView (the game's customised copy): the base of a row's view.
using UnityEngine;

namespace Tacticsoft
{
    /// <summary>A row is sized by its layout element: the table sets its preferred height, and data sources read the prefab's.</summary>
    [RequireComponent(typeof(UnityEngine.UI.LayoutElement))]
    public class TableViewCell : MonoBehaviour
    {
        /// <summary>Set on cells made in code; prefab cells go by their type's name.</summary>
        public string cellReuseIdentifier;

        /// <summary>Cells with the same identifier are interchangeable and reused for one another.</summary>
        public string reuseIdentifier
        {
            get { return string.IsNullOrEmpty(cellReuseIdentifier) ? GetType().Name : cellReuseIdentifier; }
        }

        /// <summary>Called when the table drops its cells; a cell lets go of what it holds.</summary>
        public virtual void Clean()
        {
        }

        /// <summary>Called when the cell scrolls out of view and waits in the table's pool for reuse.</summary>
        public virtual void StoreForReuse()
        {
        }

        /// <summary>Called when the cell goes out of view into the pool (which is inactive).</summary>
        protected virtual void OnDisable()
        {
        }
    }
}
