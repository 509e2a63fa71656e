/// <summary>
/// Matching of asset names against bundle entries. An entry is either an exact asset name or a
/// prefix, written with a trailing '*' ("[Troop]_*" holds every asset whose name starts with
/// "[Troop]_"; a lone "*" holds everything). An entry may carry a variant after a '.'
/// ("ui.hd"), which the variant argument selects.
/// </summary>
public static class AssetBundleUtility
{
	public const char PREFIX_MARK = '*';
	public const char VARIANT_SEPARATOR = '.';

	public static bool IsPrefix(string bundleString)
	{
		return !string.IsNullOrEmpty(bundleString) && bundleString[bundleString.Length - 1] == PREFIX_MARK;
	}

	/// <summary>
	/// The entry without its '*'; an entry that is not a prefix comes back as it is.
	/// </summary>
	public static string GetPrefix(string bundleString)
	{
		return IsPrefix(bundleString) ? bundleString.Substring(0, bundleString.Length - 1) : bundleString;
	}

	/// <summary>
	/// Index of the entry equal to the name (with ".variant" when a variant is given), or -1.
	/// Prefix entries never match here.
	/// </summary>
	public static int GetExactMatchingIndex(string[] bundleList, string bundleName, string variant)
	{
		if (bundleList == null || bundleName == null)
		{
			return -1;
		}
		string wanted = string.IsNullOrEmpty(variant) ? bundleName : bundleName + VARIANT_SEPARATOR + variant;
		for (int i = 0; i < bundleList.Length; i++)
		{
			if (!IsPrefix(bundleList[i]) && bundleList[i] == wanted)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Index of the longest prefix entry the name starts with, or -1. With a variant, only
	/// entries written "prefix*.variant" count.
	/// </summary>
	public static int GetPrefixMatchingIndex(string[] bundleList, string bundleName, string variant)
	{
		if (bundleList == null || bundleName == null)
		{
			return -1;
		}
		int best = -1;
		int bestLength = -1;
		for (int i = 0; i < bundleList.Length; i++)
		{
			string entry = bundleList[i];
			if (entry == null)
			{
				continue;
			}
			if (!string.IsNullOrEmpty(variant))
			{
				string suffix = VARIANT_SEPARATOR + variant;
				if (!entry.EndsWith(suffix))
				{
					continue;
				}
				entry = entry.Substring(0, entry.Length - suffix.Length);
			}
			if (!IsPrefix(entry))
			{
				continue;
			}
			string prefix = GetPrefix(entry);
			if (bundleName.StartsWith(prefix, System.StringComparison.Ordinal) && prefix.Length > bestLength)
			{
				best = i;
				bestLength = prefix.Length;
			}
		}
		return best;
	}
}
