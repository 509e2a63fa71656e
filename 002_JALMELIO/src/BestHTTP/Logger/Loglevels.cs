/*
 * Log thresholds stored as a byte, rising from All (0) to None (5).
 */
using System;

namespace BestHTTP.Logger
{
	public enum Loglevels : byte
	{
		All = 0,
		Information,
		Warning,
		Error,
		Exception,
		None
	}
}
