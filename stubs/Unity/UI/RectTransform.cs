// Stand-in for UnityEngine.RectTransform (UnityEngine.CoreModule): keeps anchors, pivot and size, and computes its rect from them and the parent's rect.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        // A new RectTransform is 100 x 100, centred on its anchors, as in the engine.
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private static float Get(Vector2 v, int axis)
        {
            return axis == 0 ? v.x : v.y;
        }

        private static Vector2 With(Vector2 v, int axis, float value)
        {
            if (axis == 0)
            {
                v.x = value;
            }
            else
            {
                v.y = value;
            }
            return v;
        }

        private static Vector2 Mul(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        /// <summary>
        /// The rect of the parent, in the parent's local space; a root (or a child of a plain Transform) has none.
        /// </summary>
        private Rect ParentRect
        {
            get
            {
                var parentRect = parent as RectTransform;
                return parentRect != null ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// The point in the parent's space that anchoredPosition is measured from: the anchors interpolated by the pivot.
        /// </summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 anchor = m_AnchorMin + Mul(m_AnchorMax - m_AnchorMin, m_Pivot);
                return new Vector2(p.x, p.y) + Mul(anchor, new Vector2(p.width, p.height));
            }
        }

        /// <summary>
        /// The engine sizes a root screen-space canvas to the screen (in canvas units).
        /// </summary>
        private bool IsScreenCanvasRoot(out Vector2 size)
        {
            size = Vector2.zero;
            if (parent is RectTransform)
            {
                return false;
            }
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.enabled || canvas.renderMode == RenderMode.WorldSpace)
            {
                return false;
            }
            float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            // Unity sizes a Screen Space - Camera canvas that has a camera to that camera's pixel
            // rect. This stub always takes the whole screen, so the two differ when the camera's
            // viewport does not cover it.
            size = new Vector2(Screen.width / scale, Screen.height / scale);
            return true;
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsScreenCanvasRoot(out size))
                {
                    return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
                }
                Rect p = ParentRect;
                size = Mul(new Vector2(p.width, p.height), m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                Vector2 position = -Mul(m_Pivot, size);
                return new Rect(position.x, position.y, size.x, size.y);
            }
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { SetAnchors(value, m_AnchorMax); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { SetAnchors(m_AnchorMin, value); }
        }

        // The engine keeps anchoredPosition and sizeDelta when anchors change.
        private void SetAnchors(Vector2 min, Vector2 max)
        {
            Vector2 size = rect.size;
            Vector2 position = anchoredPosition;
            m_AnchorMin = min;
            m_AnchorMax = max;
            anchoredPosition = position;
            SendDimensionsChange(size);
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set
            {
                Vector2 position = anchoredPosition;
                m_Pivot = value;
                anchoredPosition = position;
            }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set
            {
                Vector2 size = rect.size;
                m_SizeDelta = value;
                SendDimensionsChange(size);
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 local = localPosition;
                Vector2 reference = AnchorReference;
                return new Vector2(local.x - reference.x, local.y - reference.y);
            }
            set
            {
                Vector2 reference = AnchorReference;
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 position = anchoredPosition;
                return new Vector3(position.x, position.y, localPosition.z);
            }
            set
            {
                Vector2 reference = AnchorReference;
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Mul(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 size = rect.size;
                Vector2 position = anchoredPosition;
                m_SizeDelta -= offset;
                anchoredPosition = position + Mul(offset, Vector2.one - m_Pivot);
                SendDimensionsChange(size);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 size = rect.size;
                Vector2 position = anchoredPosition;
                m_SizeDelta += offset;
                anchoredPosition = position + Mul(offset, m_Pivot);
                SendDimensionsChange(size);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Rect p = ParentRect;
            float parentSize = i == 0 ? p.width : p.height;
            Vector2 oldSize = rect.size;
            m_SizeDelta = With(m_SizeDelta, i, size - parentSize * (Get(m_AnchorMax, i) - Get(m_AnchorMin, i)));
            SendDimensionsChange(oldSize);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1f : 0f;

            Vector2 oldSize = rect.size;
            Vector2 position = anchoredPosition;
            m_AnchorMin = With(m_AnchorMin, axis, anchorValue);
            m_AnchorMax = With(m_AnchorMax, axis, anchorValue);
            m_SizeDelta = With(m_SizeDelta, axis, size);
            float pivotValue = Get(m_Pivot, axis);
            position = With(position, axis, end ? -inset - size * (1f - pivotValue) : inset + size * pivotValue);
            anchoredPosition = position;
            SendDimensionsChange(oldSize);
        }

        /// <summary>
        /// As the engine, a rect whose size changed tells its behaviours (OnRectTransformDimensionsChange), and so do
        /// the children stretched with it.
        /// </summary>
        private void SendDimensionsChange(Vector2 oldSize)
        {
            if (rect.size == oldSize || !gameObject.activeInHierarchy)
            {
                return;
            }
            SendDimensionsChange();
        }

        private void SendDimensionsChange()
        {
            gameObject.SendMessage("OnRectTransformDimensionsChange", SendMessageOptions.DontRequireReceiver);
            for (int i = 0; i < childCount; i++)
            {
                var child = GetChild(i) as RectTransform;
                if (child != null && child.gameObject.activeInHierarchy && child.m_AnchorMin != child.m_AnchorMax)
                {
                    child.SendDimensionsChange();
                }
            }
        }

        /// <summary>
        /// As the engine, the behaviours of the moved subtree hear of the new parent (OnTransformParentChanged).
        /// </summary>
        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            if (gameObject.activeInHierarchy)
            {
                gameObject.BroadcastMessage("OnTransformParentChanged", SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
