/*
 * Builds pooled rows that list battle fury durations from a config map keyed by level differences
 * written as strings. Keys are sorted numerically from highest to lowest, and each key can give a
 * row for lower or higher levels. Extra same-level and higher-level rows are added where
 * nonnegative keys meet negative ones and after the last key. Clean empties the pool both before a
 * rebuild and when the object is disabled.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using JALMELIO.Utility;

public class BattleFuryDurationsModalController : KrakenModalController
{
	public TextMeshProUGUI description;
	public GameObject battleFuryDurationItemsContainer;
	public ObjectPool battleFuryDurationItemPool;

	private List<BattleFuryDurationItemController> battleFuryDurationItems = new List<BattleFuryDurationItemController>();

	/// <summary>
	/// Takes no arguments, and a key that is not an integer makes Int32.Parse throw. Example: keys
	/// 2, 0 and -1 give "If attacking 2 levels lower", "same level or lower", "up to 1 level
	/// higher" and "2 levels higher". The last two rows both use the duration for -1.
	/// </summary>
	public override void Setup(params object[] args)
	{
		if (args.Length != 0)
		{
			Logging.LogError("{0}: 0 parameter expected, got {1}", Logging.GetLogPrefix(this), args.Length);
			return;
		}

		Clean();
		var battleFuryDurations = Singleton<ConfigStore>.Instance.battleFuryDurations;
		var levelsPositivesFirst = new List<string>(battleFuryDurations.Keys).OrderByDescending(x => Int32.Parse(x)).ToList();
		for (int i = 0; i < levelsPositivesFirst.Count; ++i)
		{
			int iM1 = i - 1;
			int iP1 = i + 1;
			string itemDescription = string.Empty;
			string strLevelDifference = levelsPositivesFirst[i];
			int levelDifference = Int32.Parse(strLevelDifference);
			ulong value = battleFuryDurations[strLevelDifference];
			int prevLevelDiff = iM1 >= 0 ? Int32.Parse(levelsPositivesFirst[iM1]) : 0;
			// Set when the first key is already negative or the last key is still nonnegative. In
			// that case this key's own row is left out, and only the boundary rows further down
			// can be added.
			bool skipAddedItem = false;

			// Single
			if (levelsPositivesFirst.Count == 1)
			{
				itemDescription = new LocalizedString("When attacking any levels");
				AddBattleFuryDurationItem(itemDescription, value);
				break;
			}

			// First
			if (i == 0 && levelDifference < 0)
			{
				skipAddedItem = true;
			}
			else if (i == (levelsPositivesFirst.Count - 1) && levelDifference >= 0)
			{
				skipAddedItem = true;
			}

			// Going down
			if (!skipAddedItem)
			{
				if (levelDifference >= 2)
				{
					// Only the first row carries the "If attacking" wording; later rows continue
					// the sentence.
					itemDescription = string.Format(i == 0 ? new LocalizedString("If attacking {0} levels lower") : new LocalizedString("{0} levels lower"), levelDifference);
				}
				else if (levelDifference > 0)
				{
					itemDescription = string.Format(i == 0 ? new LocalizedString("If attacking {0} level lower") : new LocalizedString("{0} levels lower"), levelDifference);
				}
				else if (levelDifference == 0)
				{
					// Gives plain "same level" only when the previous key is 1, so every positive
					// difference already has a row. A gap of 2 or more folds the missing
					// differences into "same level or lower".
					if (iM1 >= 0 && prevLevelDiff <= 1)
					{
						itemDescription = i == 0 ? new LocalizedString("If attacking same level") : new LocalizedString("same level");
					}
					else
					{
						itemDescription = i == 0 ? new LocalizedString("If attacking same level or lower") : new LocalizedString("same level or lower");
					}
				}
				else if (levelDifference == -1)
				{
					itemDescription = i == 0 ? new LocalizedString("If attacking up to 1 level higher") : new LocalizedString("up to 1 level higher");
				}
				else
				{
					itemDescription = string.Format(i == 0 ? new LocalizedString("If attacking up to {0} levels higher") : new LocalizedString("up to {0} levels higher"), Mathf.Abs(levelDifference));
				}

				AddBattleFuryDurationItem(itemDescription, value);
			}

			// Going up
			if (iP1 >= levelsPositivesFirst.Count || Int32.Parse(levelsPositivesFirst[iP1]) < 0 || levelDifference < 0)
			{
				if (iP1 < levelsPositivesFirst.Count)
				{
					var nextStrLevl = levelsPositivesFirst[iP1];
					var nextIntLevl = Int32.Parse(nextStrLevl);
					// A boundary row uses the next key's duration, and this also replaces value
					// for the rest of the iteration.
					value = battleFuryDurations[nextStrLevl];
					if (i == 0 && levelDifference < 0 || levelDifference > 0)
					{
						if (nextIntLevl < 0)
						{
							itemDescription = (levelDifference > 1 || i == 0) ? new LocalizedString("same level or lower") : new LocalizedString("same level");
							AddBattleFuryDurationItem(itemDescription, value);
						}
					}
				}

				if (iP1 >= levelsPositivesFirst.Count)
				{
					// A negative last key N adds |N|+1 levels higher with N's duration, so -3
					// gives "4 levels higher". A nonnegative last key instead adds a same-level
					// row and a "1 level higher" row, both with its own duration.
					if (levelDifference < 0)
					{
						levelDifference = Mathf.Abs(levelDifference);
						itemDescription = string.Format(new LocalizedString("{0} levels higher"), levelDifference + 1);

						// Differences of 25 or more get no trailing row.
						if (levelDifference >= 25) itemDescription = string.Empty;
					}
					else
					{
						// Special case for level 0
						itemDescription = (prevLevelDiff > 1) ? new LocalizedString("same level or lower") : new LocalizedString("same level");
						AddBattleFuryDurationItem(itemDescription, value);

						itemDescription = new LocalizedString("1 level higher");
					}
					if (!string.IsNullOrEmpty(itemDescription)) AddBattleFuryDurationItem(itemDescription, value);
				}
			}
		}
	}

	/// <summary>
	/// Returns every row to the pool, so a reopened modal is empty until Setup runs again.
	/// </summary>
	protected override void OnDisable()
	{
		Clean();
	}

	private void Clean()
	{
		battleFuryDurationItemPool.Reset();
		battleFuryDurationItems.Clear();
	}

	public void OnGotItClicked()
	{
		KrakenScreenController.Instance.HideModal<BattleFuryDurationsModalController>();
	}

	/// <summary>
	/// Rows are parented with worldPositionStays false so they follow the container's layout, and
	/// they are tracked in battleFuryDurationItems until Clean.
	/// </summary>
	private void AddBattleFuryDurationItem(string description, ulong value)
	{
		var item = battleFuryDurationItemPool.GetObject<BattleFuryDurationItemController>();
		item.Setup(description, value);
		item.transform.SetParent(battleFuryDurationItemsContainer.transform, false);
		battleFuryDurationItems.Add(item);
	}
}
