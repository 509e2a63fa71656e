// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic (uGUI): the colour, material and rect of a UI element; meshes are built only when asked, never drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;

        [System.NonSerialized] private CanvasRenderer m_CanvasRenderer;
        // Rebuild requests; the stand-in draws nothing, so they are only recorded.
        [System.NonSerialized] private bool m_VertsDirty;
        [System.NonSerialized] private bool m_MaterialDirty;
        [System.NonSerialized] private bool m_LayoutDirty;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                {
                    // uGUI returns the canvas default material here; this builds a separate
                    // material from the UI/Default shader.
                    s_DefaultUI = new Material(Shader.Find("UI/Default"));
                    s_DefaultUI.name = "Default UI Material";
                }
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null)
                    {
                        m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                    }
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material defaultMaterial
        {
            get { return defaultGraphicMaterial; }
        }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set
            {
                if (m_Material != value)
                {
                    m_Material = value;
                    SetMaterialDirty();
                }
            }
        }

        public virtual Material materialForRendering
        {
            // No IMaterialModifier such as a Mask is applied, unlike uGUI, so this equals
            // material.
            get { return material; }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            // uGUI also marks the layout for rebuild through LayoutRebuilder here; this only sets
            // the flag, so layout controllers are not rerun by the change.
            m_LayoutDirty = true;
        }

        public virtual void SetVerticesDirty()
        {
            m_VertsDirty = true;
        }

        public virtual void SetMaterialDirty()
        {
            m_MaterialDirty = true;
        }

        /// <summary>
        /// A quad over the rect in the graphic's colour, as the engine's default.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        [System.Obsolete("Use OnPopulateMesh(VertexHelper vh) instead.", false)]
        protected virtual void OnPopulateMesh(Mesh m)
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                vh.FillMesh(m);
            }
        }

        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            // No pixel snapping is done, unlike uGUI on a pixel-perfect screen-space canvas.
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Whether a pointer at sp may hit this graphic: the CanvasGroups above it must let raycasts through.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            bool ignoreGroups = false;
            Transform t = transform;
            while (t != null)
            {
                // Only CanvasGroups are asked here; uGUI asks every ICanvasRaycastFilter on the
                // way up, such as masks, and stops at a canvas that overrides sorting.
                var groups = t.GetComponents<CanvasGroup>();
                for (int i = 0; i < groups.Length; i++)
                {
                    CanvasGroup group = groups[i];
                    if (!group.isActiveAndEnabled || ignoreGroups)
                    {
                        continue;
                    }
                    if (!group.IsRaycastLocationValid(sp, eventCamera))
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        ignoreGroups = true;
                    }
                }
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// The engine tweens the renderer colour; with nothing drawn the target is applied at once.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha)
            {
                return;
            }
            Color current = canvasRenderer.GetColor();
            Color next = current;
            if (useRGB)
            {
                next.r = targetColor.r;
                next.g = targetColor.g;
                next.b = targetColor.b;
            }
            if (useAlpha)
            {
                next.a = targetColor.a;
            }
            canvasRenderer.SetColor(next);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    /// <summary>
    /// A Graphic that masks can clip; nothing is drawn, so nothing is clipped.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Declares no members here, unlike uGUI, where it has ModifyMesh.
    /// </summary>
    public interface IMeshModifier
    {
    }
}
