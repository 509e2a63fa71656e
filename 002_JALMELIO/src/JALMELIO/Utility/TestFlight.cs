using UnityEngine;

namespace JALMELIO.Utility
{
	public static class TestFlight
	{
		/// <summary>
		/// Whether this is an iOS beta build given out through TestFlight: its App Store receipt is
		/// the sandbox one.
		/// </summary>
		public static bool IsTestFlight()
		{
			if (Application.platform != RuntimePlatform.IPhonePlayer)
			{
				return false;
			}
			string receiptPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath) ?? string.Empty, "StoreKit/sandboxReceipt");
			return System.IO.File.Exists(receiptPath);
		}
	}
}
