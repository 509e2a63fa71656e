/*
 * EXIF compression codes: 1 means uncompressed and 6 means JPEG.
 */
namespace ExifLibrary
{
	public enum Compression : ushort
	{
		Uncompressed = 1,
		JPEGCompression = 6
	}
}
