/*
 * Picks a quest's stroke color and background sprite by rarity 1 through 5. The TimerQuest
 * overloads read rarity directly, and the DurationQuest overloads read it from the inner quest.
 * Any other rarity logs an error and returns the default color or sprite.
 */
using UnityEngine;
using JALMELIO.Utility;

public class TimerQuestRarityAsset : ScriptableObject
{
	[Header("Colours")]
	public Color defaultBodyStroke;
	public Color basicBodyStroke;
	public Color commonBodyStroke;
	public Color uncommonBodyStroke;
	public Color rareBodyStroke;
	public Color epicBodyStroke;

	[Header("Backgrounds")]
	public Sprite defaultBackground;
	public Sprite basicBackground;
	public Sprite commonBackground;
	public Sprite uncommonBackground;
	public Sprite rareBackground;
	public Sprite epicBackground;

	public Color StrokeForQuest(TimerQuest timerQuest)
	{
		// Rarity 1 maps to basic, 2 to common, 3 to uncommon, 4 to rare and 5 to epic. A value
		// such as 0 or 6 falls through to the logged default.
		switch (timerQuest.rarity)
		{
			case 1:
				return basicBodyStroke;
			case 2:
				return commonBodyStroke;
			case 3:
				return uncommonBodyStroke;
			case 4:
				return rareBodyStroke;
			case 5:
				return epicBodyStroke;
		}
		Logging.LogError("Unknown timer quest rarity " + timerQuest.rarity);
		return defaultBodyStroke;
	}

	public Color StrokeForQuest(DurationQuest quest)
	{
		// Same table as the TimerQuest overload, with the rarity read from the DurationQuest's
		// inner quest.
		switch (quest.quest.rarity)
		{
			case 1:
				return basicBodyStroke;
			case 2:
				return commonBodyStroke;
			case 3:
				return uncommonBodyStroke;
			case 4:
				return rareBodyStroke;
			case 5:
				return epicBodyStroke;
		}

		Logging.LogError("Unknown timer quest rarity " + quest.quest.rarity);
		return defaultBodyStroke;
	}

	public Sprite BackgroundForQuest(TimerQuest timerQuest)
	{
		Sprite sprite = null;
		// Uses the same 1-to-5 table as the stroke color. A change to one of the four methods must
		// be mirrored in the other three, or color and background stop matching.
		switch (timerQuest.rarity)
		{
			case 1:
				sprite = basicBackground;
				break;
			case 2:
				sprite = commonBackground;
				break;
			case 3:
				sprite = uncommonBackground;
				break;
			case 4:
				sprite = rareBackground;
				break;
			case 5:
				sprite = epicBackground;
				break;
			default:
				Logging.LogError("Unknown timer quest rarity " + timerQuest.rarity);
				sprite = defaultBackground;
				break;
		}
		return sprite;
	}

	public Sprite BackgroundForQuest(DurationQuest quest)
	{
		Sprite sprite = null;
		switch (quest.quest.rarity)
		{
			case 1:
				sprite = basicBackground;
				break;
			case 2:
				sprite = commonBackground;
				break;
			case 3:
				sprite = uncommonBackground;
				break;
			case 4:
				sprite = rareBackground;
				break;
			case 5:
				sprite = epicBackground;
				break;
			default:
				Logging.LogError("Unknown timer quest rarity " + quest.quest.rarity);
				sprite = defaultBackground;
				break;
		}
		return sprite;
	}

}
