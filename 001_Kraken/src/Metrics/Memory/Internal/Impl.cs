namespace Metrics.Memory.Internal
{
	internal class Impl
	{
		public Impl()
		{
		}

		public static Impl Make()
		{
#if UNITY_ANDROID
			return new AndroidImpl( );
#else
			return new Impl();
#endif
		}

		public virtual string PlatformName
		{
			get
			{
				return "none";
			}
		}

		public virtual bool GetSystemMemoryConsumption(out ulong bytes)
		{
			bytes = 0;
			return false;
		}
	}
}
