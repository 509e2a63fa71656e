/*
 * An abstract MonoBehaviour, limited to one per GameObject, whose subclasses return a Vector4 from
 * CalculateRadius for an image rect.
 */
using UnityEngine;

namespace UnityEngine.UI.ProceduralImage
{
    [DisallowMultipleComponent]
    public abstract class ProceduralImageModifier : MonoBehaviour
    {
        public abstract Vector4 CalculateRadius(Rect imageRect);
    }
}
