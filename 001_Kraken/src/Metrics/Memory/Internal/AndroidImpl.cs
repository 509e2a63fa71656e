#if UNITY_ANDROID
using UnityEngine;

namespace Metrics.Memory.Internal
{
	internal class AndroidImpl : Impl
	{
		public AndroidImpl()
		{
		}

		public override string PlatformName
		{
			get
			{
				return "android";
			}
		}

		public override bool GetSystemMemoryConsumption(out ulong bytes)
		{
			AndroidJavaClass clientMetrics = new AndroidJavaClass("com.priledex.clientmetrics.ClientMetrics");

			bytes = (ulong)clientMetrics.CallStatic<long>("applicationUsedMemory");

			clientMetrics.Dispose();

			return true;
		}
	}
}
#endif
