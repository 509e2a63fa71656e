/*
 * EXIF rendering modes: normal process (0) or custom process (1).
 */
namespace ExifLibrary
{
	public enum CustomRendered : ushort
	{
		NormalProcess = 0,
		CustomProcess = 1
	}
}
