using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Sorting layer functional extensions.
    /// </summary>
    public class SortingLayerAttribute : PropertyAttribute
    {
        /// <summary>
        /// Marks a field for a sorting-layer property drawer; it takes no arguments.
        /// </summary>
        public SortingLayerAttribute()
        {

        }
    }
}
