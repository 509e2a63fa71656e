/*
 * Helpers that fill a StatsDisplay with attribute entries comparing current and target values.
 * When no key filter is given, they show every key that is nonzero in either dictionary.
 * DisplayAttributes shows the two dictionaries directly. DisplayGlobalAttributes shows the
 * player's global attribute values before and after swapping the current contribution for the
 * target one.
 */
using System.Collections.Generic;
using JALMELIO.Extension;

public class StatsDisplayUtility
{
	/// <summary>
	/// A scratch set shared by both methods. It is cleared at the start of each use, so duplicate
	/// keys from the two dictionaries are counted once.
	/// </summary>
	private static HashSet<string> keyFilterHash = new HashSet<string>();

	public static void DisplayGlobalAttributes(StatsDisplay statsDisplay, Dictionary<string, float> currentStats, Dictionary<string, float> targetStats, List<string> keyFilter = null)
	{
		if (keyFilter == null)
		{
			keyFilterHash.Clear();

			if (currentStats != null)
			{
				foreach (KeyValuePair<string, float> pair in currentStats)
				{
					if (pair.Value != 0f)
					{
						keyFilterHash.Add(pair.Key);
					}
				}
			}

			if (targetStats != null)
			{
				foreach (KeyValuePair<string, float> pair in targetStats)
				{
					if (pair.Value != 0f)
					{
						keyFilterHash.Add(pair.Key);
					}
				}
			}

			keyFilter = new List<string>(keyFilterHash);
		}

		int filterCount = keyFilter.Count;
		for (int i = 0; i < filterCount; i++)
		{
			string key = keyFilter[i];
			float oldStat = AttributeStore.Instance.GetValueForDatabaseKey(key);
			// The current contribution is taken out and the target contribution put in. Example:
			// global 10, current 2, target 5 gives 13.
			float newStat = AttributeStore.Instance.GetValueForDatabaseKey(key) - currentStats.GetValueOrDefault(key) + targetStats.GetValueOrDefault(key);
			statsDisplay.AddData(key, new AttributeStatDatum(key, oldStat, newStat));
		}
	}

	public static void DisplayAttributes(StatsDisplay statsDisplay, Dictionary<string, float> currentStats, Dictionary<string, float> targetStats, List<string> keyFilter = null)
	{
		if (keyFilter == null)
		{
			keyFilterHash.Clear();

			if (currentStats != null)
			{
				foreach (KeyValuePair<string, float> pair in currentStats)
				{
					if (pair.Value != 0f)
					{
						keyFilterHash.Add(pair.Key);
					}
				}
			}

			if (targetStats != null)
			{
				foreach (KeyValuePair<string, float> pair in targetStats)
				{
					if (pair.Value != 0f)
					{
						keyFilterHash.Add(pair.Key);
					}
				}
			}

			keyFilter = new List<string>(keyFilterHash);
		}

		foreach (string key in keyFilter)
		{
			// A key missing from one of the dictionaries uses that dictionary's default value.
			statsDisplay.AddData(key, new AttributeStatDatum(key, currentStats.GetValueOrDefault(key), targetStats.GetValueOrDefault(key)));
		}
	}
}
