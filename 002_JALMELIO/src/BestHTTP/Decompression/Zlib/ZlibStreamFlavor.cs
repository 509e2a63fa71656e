/*
 * Names the stream formats zlib, deflate and gzip, with explicit values starting at 1950.
 */
namespace BestHTTP.Decompression.Zlib
{
	internal enum ZlibStreamFlavor
	{
		ZLIB = 1950,
		DEFLATE = 1951,
		GZIP = 1952
	}
}
