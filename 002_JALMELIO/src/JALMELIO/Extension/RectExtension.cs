using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Rect functional extensions.
    /// </summary>
    public static class RectExtension
    {
        // Returns the diagonal of the Rect.
        public static float Diagonal(this Rect rect)
        {
            // Uses the absolute size values. Example: a 3 by 4 rect gives 5.
            return Mathf.Sqrt(rect.size.x * rect.size.x + rect.size.y * rect.size.y);
        }
    }
}
