using UnityEngine;
using UnityEngine.UI;

namespace JALMELIO.UI.IgnoreMe
{
    /// <summary>
    /// Stands in for a clippable whose renderers sit on plain Transforms: masks are looked up from
    /// the proxied RectTransform (the nearest one up the hierarchy), while clipping calls go on to
    /// the owner.
    /// </summary>
    public class ClippableProxy : IClippable
    {
        private readonly GameObject owner;
        private readonly IClippable target;
        private RectTransform proxy;

        public ClippableProxy(GameObject owner, IClippable target)
        {
            this.owner = owner;
            this.target = target;
        }

        /// <summary>
        /// Points the proxy at the RectTransform masks are searched from, and returns it for the
        /// search.
        /// </summary>
        public ClippableProxy SetProxy(RectTransform rectTransform)
        {
            proxy = rectTransform;
            return this;
        }

        public GameObject gameObject
        {
            get { return proxy != null ? proxy.gameObject : owner; }
        }

        public RectTransform rectTransform
        {
            get { return proxy; }
        }

        public void RecalculateClipping()
        {
            target.RecalculateClipping();
        }

        public void Cull(Rect clipRect, bool validRect)
        {
            target.Cull(clipRect, validRect);
        }

        public void SetClipRect(Rect value, bool validRect)
        {
            target.SetClipRect(value, validRect);
        }
    }
}
