// Stand-in for TMPro.TMP_Text (TextMeshPro): keeps the text and its style settings, measures and lays the text out with the plain text layout; draws nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_fontMaterial;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected bool m_enableVertexGradient;
        [SerializeField] protected VertexGradient m_fontColorGradient = new VertexGradient(Color.white);
        [SerializeField] protected TMP_ColorGradient m_fontColorGradientPreset;
        [SerializeField] protected TMP_SpriteAsset m_spriteAsset;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        [System.NonSerialized] private TMP_TextInfo m_textInfo;
        [System.NonSerialized] private bool m_textInfoDirty = true;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value || (string.IsNullOrEmpty(m_text) && string.IsNullOrEmpty(value)))
                {
                    return;
                }
                m_text = value ?? string.Empty;
                SetTextChanged();
            }
        }

        public void SetText(string text)
        {
            this.text = text;
        }

        private void SetTextChanged()
        {
            m_textInfoDirty = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                if (m_fontAsset != value)
                {
                    m_fontAsset = value;
                    SetTextChanged();
                }
            }
        }

        /// <summary>
        /// The material instance of this text; like the engine, it is made from the shared material on first use.
        /// </summary>
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null && fontSharedMaterial != null)
                {
                    m_fontMaterial = new Material(fontSharedMaterial);
                }
                return m_fontMaterial;
            }
            set
            {
                m_fontMaterial = value;
                SetMaterialDirty();
            }
        }

        private static Material s_DefaultFontMaterial;

        /// <summary>
        /// The material of the default font (TMP_Settings' LiberationSans SDF), which the engine gives a text with no font asset
        /// (or one with no material) of its own.
        /// </summary>
        private static Material DefaultFontMaterial
        {
            get
            {
                if (s_DefaultFontMaterial == null)
                {
                    // TextMeshPro takes this material from the default font asset in TMP_Settings;
                    // here it is a bare material made from the shader by name, with no font atlas.
                    s_DefaultFontMaterial = new Material(Shader.Find("TextMeshPro/Mobile/Distance Field"));
                    s_DefaultFontMaterial.name = "LiberationSans SDF Material";
                }
                return s_DefaultFontMaterial;
            }
        }

        public virtual Material fontSharedMaterial
        {
            get
            {
                if (m_sharedMaterial == null && m_fontAsset != null && m_fontAsset.material != null)
                {
                    return m_fontAsset.material;
                }
                return m_sharedMaterial != null ? m_sharedMaterial : DefaultFontMaterial;
            }
            set
            {
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public bool enableVertexGradient
        {
            get { return m_enableVertexGradient; }
            set { m_enableVertexGradient = value; SetVerticesDirty(); }
        }

        public VertexGradient colorGradient
        {
            get { return m_fontColorGradient; }
            set { m_fontColorGradient = value; SetVerticesDirty(); }
        }

        public TMP_ColorGradient colorGradientPreset
        {
            get { return m_fontColorGradientPreset; }
            set { m_fontColorGradientPreset = value; SetVerticesDirty(); }
        }

        public Color32 outlineColor
        {
            // TextMeshPro also writes the outline colour into the font material instance; here it
            // is only stored.
            get { return m_outlineColor; }
            set { m_outlineColor = value; SetVerticesDirty(); }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                if (m_fontSize != value)
                {
                    m_fontSize = value;
                    SetTextChanged();
                }
            }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { m_fontStyle = value; SetTextChanged(); }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; SetTextChanged(); }
        }

        /// <summary>
        /// Left, top, right, bottom insets of the text area inside the rect.
        /// </summary>
        public virtual Vector4 margin
        {
            get { return m_margin; }
            set { m_margin = value; SetTextChanged(); }
        }

        private string VisibleText(string source)
        {
            return m_isRichText ? PlainTextLayout.StripTags(source) : (source ?? string.Empty);
        }

        // TMP's line spacing is an addition in hundredths of an em to the normal line height.
        private float LineSpacingFactor
        {
            get { return 1f + m_lineSpacing / 100f; }
        }

        /// <summary>
        /// The characters of the text (without rich-text tags) laid out in the rect, wrapped at its width when word
        /// wrapping is on.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null)
                {
                    m_textInfo = new TMP_TextInfo(this);
                }
                if (m_textInfoDirty)
                {
                    ForceMeshUpdate();
                }
                return m_textInfo;
            }
        }

        public void ForceMeshUpdate()
        {
            if (m_textInfo == null)
            {
                m_textInfo = new TMP_TextInfo(this);
            }
            Rect r = GetPixelAdjustedRect();
            float areaWidth = r.width - m_margin.x - m_margin.z;
            int lineCount;
            // Glyph positions come from PlainTextLayout, not from a font's glyph metrics, and
            // neither fontStyle nor alignment is applied, so every line starts at the left margin.
            List<PlainTextLayout.Glyph> glyphs = PlainTextLayout.Layout(VisibleText(m_text), m_fontSize, LineSpacingFactor, m_enableWordWrapping ? areaWidth : 0f, out lineCount);
            var info = m_textInfo;
            if (info.characterInfo.Length < glyphs.Count)
            {
                info.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(glyphs.Count)];
            }
            float left = r.xMin + m_margin.x;
            float top = r.yMax - m_margin.y;
            float lineHeight = m_fontSize * PlainTextLayout.LineHeightPerSize * LineSpacingFactor;
            int words = 0;
            bool inWord = false;
            for (int i = 0; i < glyphs.Count; i++)
            {
                PlainTextLayout.Glyph g = glyphs[i];
                bool whiteSpace = char.IsWhiteSpace(g.character);
                // Any run of non-white-space counts as a word here, so a lone comma is one;
                // TextMeshPro counts runs of letters and digits.
                if (!whiteSpace && !inWord)
                {
                    words++;
                }
                inWord = !whiteSpace;
                var ci = new TMP_CharacterInfo();
                ci.character = g.character;
                ci.index = i;
                ci.lineNumber = g.line;
                ci.isVisible = !whiteSpace;
                ci.topLeft = new Vector3(left + g.x, top + g.y, 0f);
                ci.topRight = new Vector3(left + g.x + g.width, top + g.y, 0f);
                // Each quad spans the whole line height, where TextMeshPro fits it to the glyph's
                // own bounds.
                ci.bottomLeft = new Vector3(left + g.x, top + g.y - lineHeight, 0f);
                ci.bottomRight = new Vector3(left + g.x + g.width, top + g.y - lineHeight, 0f);
                info.characterInfo[i] = ci;
            }
            info.characterCount = glyphs.Count;
            info.wordCount = words;
            info.lineCount = string.IsNullOrEmpty(m_text) ? 0 : lineCount;
            m_textInfoDirty = false;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            m_textInfoDirty = true;
        }

        /// <summary>
        /// The size the text needs: its width unwrapped, its height wrapped at the current width.
        /// </summary>
        public Vector2 GetPreferredValues()
        {
            Rect r = GetPixelAdjustedRect();
            float width = PreferredSize(m_text, 0f).x;
            float height = PreferredSize(m_text, r.width - m_margin.x - m_margin.z).y;
            return new Vector2(width, height);
        }

        public Vector2 GetPreferredValues(float width, float height)
        {
            return PreferredSize(m_text, width - m_margin.x - m_margin.z);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return PreferredSize(text, width - m_margin.x - m_margin.z);
        }

        private Vector2 PreferredSize(string source, float wrapWidth)
        {
            Vector2 size = PlainTextLayout.PreferredSize(VisibleText(source), m_fontSize, LineSpacingFactor, m_enableWordWrapping ? wrapWidth : 0f);
            return new Vector2(size.x + m_margin.x + m_margin.z, size.y + m_margin.y + m_margin.w);
        }
    }
}
