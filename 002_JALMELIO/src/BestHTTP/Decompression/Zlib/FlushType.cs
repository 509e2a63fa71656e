/*
 * Lists the flush levels for a zlib stream, from None (0) up to Finish (4).
 */
namespace BestHTTP.Decompression.Zlib
{
public enum FlushType
{
	None = 0,
	Partial = 1,
	Sync = 2,
	Full = 3,
	Finish = 4,
}
}
