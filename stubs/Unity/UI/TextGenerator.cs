// Stand-in for UnityEngine.TextGenerator, TextGenerationSettings and UICharInfo (UnityEngine.TextRenderingModule): measures text with the plain layout instead of a font.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    public sealed class TextGenerator
    {
        private readonly List<UICharInfo> m_Characters = new List<UICharInfo>();
        private int m_CharacterCountVisible;
        private int m_LineCount;

        public TextGenerator()
        {
        }

        public TextGenerator(int initialCapacity)
        {
            m_Characters.Capacity = initialCapacity;
        }

        public IList<UICharInfo> characters
        {
            get { return m_Characters; }
        }

        public int characterCountVisible
        {
            get { return m_CharacterCountVisible; }
        }

        private static float FontSize(TextGenerationSettings settings)
        {
            return settings.fontSize > 0 ? settings.fontSize : 14f;
        }

        private static float LineSpacing(TextGenerationSettings settings)
        {
            return settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
        }

        private static string Visible(string str, TextGenerationSettings settings)
        {
            return settings.richText ? PlainTextLayout.StripTags(str) : (str ?? string.Empty);
        }

        private static float WrapWidth(TextGenerationSettings settings)
        {
            return settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0f;
        }

        /// <summary>
        /// Lays the string out in the settings' extents; characters on lines below the extents are not visible unless
        /// vertical overflow is allowed.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            float fontSize = FontSize(settings);
            float lineSpacing = LineSpacing(settings);
            int lineCount;
            // Positions and widths come from PlainTextLayout, and settings.font, textAnchor,
            // pivot, scaleFactor and best-fit resizing are never read here, while Unity lays the
            // text out with the font's own glyph metrics.
            List<PlainTextLayout.Glyph> glyphs = PlainTextLayout.Layout(Visible(str, settings), fontSize, lineSpacing, WrapWidth(settings), out lineCount);
            m_Characters.Clear();
            m_LineCount = lineCount;
            float lineHeight = fontSize * PlainTextLayout.LineHeightPerSize * lineSpacing;
            int visibleLines = settings.verticalOverflow == VerticalWrapMode.Overflow
                ? lineCount
                : Mathf.FloorToInt(settings.generationExtents.y / lineHeight + 0.0001f);
            m_CharacterCountVisible = 0;
            for (int i = 0; i < glyphs.Count; i++)
            {
                m_Characters.Add(new UICharInfo { cursorPos = new Vector2(glyphs[i].x, glyphs[i].y), charWidth = glyphs[i].width });
                if (glyphs[i].line < visibleLines)
                {
                    m_CharacterCountVisible++;
                }
            }
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            return PlainTextLayout.PreferredSize(Visible(str, settings), FontSize(settings), LineSpacing(settings), 0f).x;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            return PlainTextLayout.PreferredSize(Visible(str, settings), FontSize(settings), LineSpacing(settings), WrapWidth(settings)).y;
        }
    }
}
