/*
 * Picks a platform implementation once, in the static constructor, and forwards platform name and
 * memory-use queries to it.
 */
using Metrics.Memory.Internal;

namespace Metrics.Memory
{
	public class MemoryInfo
	{
		static MemoryInfo()
		{
			impl = Impl.Make();
		}

		public static string PlatformName
		{
			get
			{
				return impl.PlatformName;
			}
		}

		public static bool GetSystemMemoryConsumption(out ulong memory)
		{
			return impl.GetSystemMemoryConsumption(out memory);
		}

		private static readonly Impl impl;
	}
}
