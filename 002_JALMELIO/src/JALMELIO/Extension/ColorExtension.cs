/*
 * Extension helpers for Unity colors: hex text, alpha replacement, greyscale, and brightness
 * scaling through HSV.
 */
using UnityEngine;

namespace JALMELIO.Extension
{
    public static class ColorExtension
    {
        public static string ToHex(this Color color)
        {
            Color32 c32 = (Color32)color;
            // Bytes print as lowercase two-digit hex in RGBA order, so opaque red gives ff0000ff.
            return string.Format("{0:x2}{1:x2}{2:x2}{3:x2}", c32.r, c32.g, c32.b, c32.a);
        }

        public static Color ChangeAlpha(this Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        public static Color ToGreyscale(this Color color, float multiplier = 1f)
        {
            var gray = color.grayscale * multiplier;
            return new Color(gray, gray, gray, color.a);
        }

        public static Color AdjustValue(this Color color, float multiplier)
        {
            // Skips the HSV round trip when nothing would change.
            if (multiplier == 1f)
            {
                return color;
            }

            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);

            // Value is clamped, so 0.5 scaled by 3 gives 1, not 1.5. The original alpha is put
            // back afterwards.
            v = Mathf.Clamp01(v * multiplier);

            return Color.HSVToRGB(h, s, v).ChangeAlpha(color.a);
        }

        public static Color32 AdjustValue(this Color32 color, float multiplier)
        {
            return (Color32)AdjustValue((Color)color, multiplier);
        }
    }
}
