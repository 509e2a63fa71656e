/*
 * Lists the states a block step can report: needs more input, block done, finish started or finish
 * done.
 */
namespace BestHTTP.Decompression.Zlib
{
	internal enum BlockState
	{
		NeedMore = 0,
		BlockDone = 1,
		FinishStarted = 2,
		FinishDone = 3,
	}
}
