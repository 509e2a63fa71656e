// Stand-in for UnityEngine.Canvas and RenderMode (UnityEngine.UIModule): keeps the canvas settings; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// RenderMode matches Unity's values. The Canvas below only stores the settings it is given and
    /// works out rootCanvas and pixelRect from them; unlike Unity's native canvas, it builds,
    /// batches and draws nothing.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private string m_SortingLayerName = "Default";
        [SerializeField] private float m_ScaleFactor = 1f;

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; }
        }

        public Camera worldCamera
        {
            get { return m_Camera; }
            set { m_Camera = value; }
        }

        public int sortingOrder
        {
            get { return m_SortingOrder; }
            set { m_SortingOrder = value; }
        }

        public string sortingLayerName
        {
            get { return m_SortingLayerName; }
            set { m_SortingLayerName = value; }
        }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set { m_ScaleFactor = value; }
        }

        /// <summary>
        /// The nearest Canvas above this one, if any.
        /// </summary>
        private Canvas ParentCanvas
        {
            get
            {
                Transform t = transform.parent;
                while (t != null)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null && canvas.enabled)
                    {
                        return canvas;
                    }
                    t = t.parent;
                }
                return null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Canvas above = ParentCanvas;
                while (above != null)
                {
                    root = above;
                    above = above.ParentCanvas;
                }
                return root;
            }
        }

        /// <summary>
        /// The area the canvas covers in screen pixels: the screen for a screen-space canvas, the canvas rect scaled
        /// to pixels for a world-space one.
        /// </summary>
        public Rect pixelRect
        {
            get
            {
                Canvas root = rootCanvas;
                if (root.m_RenderMode == RenderMode.ScreenSpaceCamera && root.m_Camera != null)
                {
                    return root.m_Camera.pixelRect;
                }
                if (root.m_RenderMode != RenderMode.WorldSpace)
                {
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                }
                Rect r = ((RectTransform)root.transform).rect;
                return new Rect(0f, 0f, r.width * root.m_ScaleFactor, r.height * root.m_ScaleFactor);
            }
        }
    }
}
