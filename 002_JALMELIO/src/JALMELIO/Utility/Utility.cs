using System.Globalization;

namespace JALMELIO.Utility
{
	public static class Utility
	{
		/// <summary>
		/// The device's language as a tag such as "en-US", sent as Accept-Language; "en" when the
		/// device names none.
		/// </summary>
		public static string GetLocale()
		{
			string name = CultureInfo.CurrentUICulture.Name;
			return string.IsNullOrEmpty(name) ? "en" : name;
		}
	}
}
