/*
 * EXIF contrast settings Normal, Soft and Hard, numbered 0 to 2.
 */
namespace ExifLibrary
{
	public enum Contrast : ushort	
	{
		Normal = 0,
		Soft = 1,
		Hard = 2
	}
}
