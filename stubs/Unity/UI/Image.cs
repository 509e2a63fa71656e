// Stand-in for UnityEngine.UI.Image (uGUI): keeps its sprite, type and fill settings; draws nothing.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        [SerializeField] private Sprite m_Sprite;
        [System.NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [Range(0, 1)] [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private int m_FillOrigin;

        // The engine's reference pixels per unit for a canvas without a CanvasScaler saying otherwise.
        private const float k_ReferencePixelsPerUnit = 100f;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite != value)
                {
                    m_Sprite = value;
                    SetAllDirty();
                }
            }
        }

        /// <summary>
        /// The sprite shown: the override when one is set, the sprite otherwise.
        /// </summary>
        public Sprite overrideSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
            set
            {
                if (m_OverrideSprite != value)
                {
                    m_OverrideSprite = value;
                    SetAllDirty();
                }
            }
        }

        public Type type
        {
            get { return m_Type; }
            set
            {
                if (m_Type != value)
                {
                    m_Type = value;
                    SetVerticesDirty();
                }
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (m_FillAmount != clamped)
                {
                    m_FillAmount = clamped;
                    SetVerticesDirty();
                }
            }
        }

        public bool hasBorder
        {
            get
            {
                Sprite active = overrideSprite;
                return active != null && active.border.sqrMagnitude > 0f;
            }
        }

        public float pixelsPerUnit
        {
            get
            {
                Sprite active = overrideSprite;
                float spritePixelsPerUnit = active != null ? active.pixelsPerUnit : 100f;
                // The divisor is fixed at 100 here, whereas Unity divides by the canvas's
                // referencePixelsPerUnit, which is 100 only by default.
                return spritePixelsPerUnit / k_ReferencePixelsPerUnit;
            }
        }

        /// <summary>
        /// A quad over the rect, shortened along the fill direction for a horizontal or vertical fill.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            Rect r = GetPixelAdjustedRect();
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Horizontal)
            {
                float width = r.width * m_FillAmount;
                r = m_FillOrigin == 1 ? new Rect(r.xMax - width, r.y, width, r.height) : new Rect(r.x, r.y, width, r.height);
            }
            else if (m_Type == Type.Filled && m_FillMethod == FillMethod.Vertical)
            {
                float height = r.height * m_FillAmount;
                r = m_FillOrigin == 1 ? new Rect(r.x, r.yMax - height, r.width, height) : new Rect(r.x, r.y, r.width, height);
            }
            Color32 color32 = color;
            toFill.Clear();
            // The UVs always span 0 to 1 whatever the sprite, and sliced, tiled and radial types
            // are drawn as this plain quad. Unity takes the UVs from the sprite and builds the
            // mesh for each type.
            toFill.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            toFill.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }
    }
}
