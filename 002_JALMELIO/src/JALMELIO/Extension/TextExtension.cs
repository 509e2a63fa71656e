using UnityEngine;
using UnityEngine.UI;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Text functional extensions.
    /// </summary>
    public static class TextExtension
    {
        /// <summary>
        /// A single ellipsis character, not three dots.
        /// </summary>
        private static string TRUNCATOR = "…";

        // Truncates a Text field to fit within its RectTransform rect.
        public static void TruncateToFit(this Text text)
        {
            // Cache values.
            var str = text.text;
            var rect = text.rectTransform.rect.size;
            // Text is laid out at the rect's current size, so the rect must already be resized.
            var textSettings = text.GetGenerationSettings(rect);
            var gen = text.cachedTextGenerator;

            // Get the final minus the length of the truncator.
            float truncatorWidth = gen.GetPreferredWidth(string.Empty + TRUNCATOR, textSettings);
            gen.Populate(str, textSettings);

            // Determine if the text fits. If it does not, find the last locations at which it does.
            var visChars = gen.characterCountVisible;
            // A visible count below the string length means the layout cut off some text.
            if (visChars < str.Length)
            {
                // Positions are measured from the first character, so padding at the start does
                // not count.
                var firstChar = gen.characters[0];

                // Pop off letters until we find the last non-space character that would fit.
                for (; visChars > 0; visChars--)
                {
                    // Only non-white-space characters are checked.
                    if (!char.IsWhiteSpace(str[visChars - 1]))
                    {
                        // Calculate whether the width fits, factoring in the truncator.
                        var prevChar = gen.characters[visChars - 1];
                        float xDiff = prevChar.cursorPos.x + prevChar.charWidth - firstChar.cursorPos.x;
                        // Strictly less than the rect width, so there is room left for the
                        // ellipsis.
                        if (xDiff + truncatorWidth < rect.x)
                        {
                            break;
                        }
                    }
                }

                // Rebuild with the truncator.
                text.text = str.Substring(0, visChars) + string.Format("{0}", TRUNCATOR);
            }
        }
    }
}
