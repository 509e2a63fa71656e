/// <summary>
/// Packs a BitArray of at most 32 bits into one int through CopyTo, and throws ArgumentException
/// for longer arrays.
/// </summary>
public static class BitArrayExtensions
{
	public static int ToInt(this System.Collections.BitArray bitArray)
	{
		if (bitArray.Length > 32)
		{
			throw new System.ArgumentException("Argument length shall be at most 32 bits.");
		}

		var array = new int[1];
		bitArray.CopyTo(array, 0);
		return array[0];
	}
}
