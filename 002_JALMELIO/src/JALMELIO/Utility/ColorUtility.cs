using UnityEngine;

namespace JALMELIO.Utility
{
	public static class ColorUtility
	{
		/// <summary>
		/// An opaque color from a 0xRRGGBB number, as the server sends store colors.
		/// </summary>
		public static Color CreateFromRGBInt(int rgb)
		{
			return new Color32((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF), 255);
		}

		/// <summary>
		/// "RRGGBBAA" in hex, for rich text color tags.
		/// </summary>
		public static string ToHtmlStringRGBA(Color color)
		{
			Color32 c = color;
			return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
		}
	}
}
