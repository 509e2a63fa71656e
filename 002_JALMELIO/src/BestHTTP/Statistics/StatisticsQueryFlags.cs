/*
 * Bit flags for statistics queries, combined with bitwise OR; All (0xFF) sets every bit, so it
 * covers Connections, Cache and Cookies.
 */
using System;

namespace BestHTTP.Statistics
{
	[Flags]
	public enum StatisticsQueryFlags : byte
	{
		Connections = 0x1,
		Cache = 0x2,
		Cookies = 0x4,
		All = 0xFF,
	}
}
