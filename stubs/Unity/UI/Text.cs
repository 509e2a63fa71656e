// Stand-in for UnityEngine.UI.Text (uGUI): keeps the string and font settings and measures with the plain text layout; draws nothing.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] protected string m_Text = string.Empty;

        [System.NonSerialized] private TextGenerator m_TextCache;
        [System.NonSerialized] private TextGenerator m_TextCacheForLayout;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (string.IsNullOrEmpty(m_Text))
                    {
                        return;
                    }
                    m_Text = string.Empty;
                    SetVerticesDirty();
                }
                else if (m_Text != value)
                {
                    m_Text = value;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }

        public Font font
        {
            get { return m_Font; }
            set
            {
                if (m_Font != value)
                {
                    m_Font = value;
                    SetAllDirty();
                }
            }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            // Setting fontSize or alignment always marks the text dirty in this stub, even when
            // the value is unchanged, while uGUI returns early on an unchanged value.
            set { m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); }
        }

        public TextAnchor alignment
        {
            get { return m_Alignment; }
            set { m_Alignment = value; SetVerticesDirty(); SetLayoutDirty(); }
        }

        public TextGenerator cachedTextGenerator
        {
            get
            {
                if (m_TextCache == null)
                {
                    m_TextCache = m_Text.Length != 0 ? new TextGenerator(m_Text.Length) : new TextGenerator();
                }
                return m_TextCache;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.font = m_Font;
            settings.fontSize = m_FontSize;
            settings.resizeTextMinSize = m_MinSize;
            settings.resizeTextMaxSize = m_MaxSize;
            settings.textAnchor = m_Alignment;
            // In this stub scaleFactor is always 1 and alignByGeometry is never set, while uGUI
            // takes the scale from the canvas pixels per unit and alignByGeometry from the font
            // data.
            settings.scaleFactor = 1f;
            settings.color = color;
            settings.pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f);
            settings.richText = m_RichText;
            settings.lineSpacing = m_LineSpacing;
            settings.fontStyle = m_FontStyle;
            settings.resizeTextForBestFit = m_BestFit;
            settings.updateBounds = false;
            settings.horizontalOverflow = m_HorizontalOverflow;
            settings.verticalOverflow = m_VerticalOverflow;
            return settings;
        }
    }
}
