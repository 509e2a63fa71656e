// Part of the uGUI / TextMeshPro stand-in: a plain text layout (fixed advance per glyph, greedy word wrap) that Text, TextGenerator and TMP_Text measure with, as no font is rendered here.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    internal static class PlainTextLayout
    {
        // A glyph's advance and a line's height as shares of the font size.
        public const float AdvancePerSize = 0.5f;
        public const float LineHeightPerSize = 1.2f;

        private static readonly Regex s_Tag = new Regex(@"</?[A-Za-z#][^<>]*>");
        private static readonly Regex s_Token = new Regex(@"\S+\s*|\s+");

        public struct Glyph
        {
            public char character;
            public int line;
            public float x;
            public float y;
            public float width;
        }

        /// <summary>
        /// The text without its rich-text tags.
        /// </summary>
        public static string StripTags(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : s_Tag.Replace(text, string.Empty);
        }

        /// <summary>
        /// Lays the text out from the top-left corner: one glyph per character (a line break included), x to the
        /// right and y downwards as negative values, each line wrapped at wrapWidth when that is above zero.
        /// </summary>
        public static List<Glyph> Layout(string text, float fontSize, float lineSpacing, float wrapWidth, out int lineCount)
        {
            var glyphs = new List<Glyph>();
            float advance = fontSize * AdvancePerSize;
            float lineHeight = fontSize * LineHeightPerSize * lineSpacing;
            int line = 0;
            string[] paragraphs = (text ?? string.Empty).Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                var lines = new List<string>();
                string current = string.Empty;
                foreach (Match token in s_Token.Matches(paragraphs[p]))
                {
                    string candidate = current + token.Value.TrimEnd();
                    if (wrapWidth > 0f && current.Length > 0 && candidate.Length * advance > wrapWidth)
                    {
                        lines.Add(current);
                        current = token.Value;
                    }
                    else
                    {
                        current += token.Value;
                    }
                }
                lines.Add(current);

                for (int l = 0; l < lines.Count; l++)
                {
                    string s = lines[l];
                    for (int i = 0; i < s.Length; i++)
                    {
                        glyphs.Add(new Glyph { character = s[i], line = line, x = i * advance, y = -line * lineHeight, width = advance });
                    }
                    if (l == lines.Count - 1 && p < paragraphs.Length - 1)
                    {
                        glyphs.Add(new Glyph { character = '\n', line = line, x = s.Length * advance, y = -line * lineHeight, width = 0f });
                    }
                    line++;
                }
            }
            lineCount = line;
            return glyphs;
        }

        public static Vector2 PreferredSize(string text, float fontSize, float lineSpacing, float wrapWidth)
        {
            int lineCount;
            List<Glyph> glyphs = Layout(text, fontSize, lineSpacing, wrapWidth, out lineCount);
            float width = 0f;
            for (int i = 0; i < glyphs.Count; i++)
            {
                // Trailing spaces of a line take no room.
                if (!char.IsWhiteSpace(glyphs[i].character))
                {
                    width = Mathf.Max(width, glyphs[i].x + glyphs[i].width);
                }
            }
            float height = string.IsNullOrEmpty(text) ? 0f : lineCount * fontSize * LineHeightPerSize * lineSpacing;
            return new Vector2(width, height);
        }
    }
}
