/*
 * EXIF color space codes: sRGB is 1 and Uncalibrated is 0xFFF.
 */
namespace ExifLibrary
{
	public enum ColorSpace : ushort
	{
		sRGB = 1,
		Uncalibrated = 0xFFF
	}
}
