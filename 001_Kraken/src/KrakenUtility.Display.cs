using System;
using UnityEngine;

using JALMELIO.Extension;
using JALMELIO.Utility;

/// <summary>
/// Coloured names and messages, screen and icon helpers, and times relative to the server clock.
/// </summary>
public static partial class KrakenUtility
{
	private static string Colorize(string text, Color color)
	{
		return string.Format("<color=#{0}>{1}</color>", color.ToHex(), text);
	}

	/// <summary>
	/// A message in the notice text colour, or the minor colour for notices already dealt with.
	/// </summary>
	public static string FormatColor(this string message, bool minor = false)
	{
		ColorAssetContainer colors = SingletonBehaviour<AssetContainerController>.Instance.colorAsset;
		return Colorize(message, minor ? colors.textMinor : colors.textNormal);
	}

	private static bool IsOwnClan(int? groupId, string groupTag)
	{
		GroupStore groupStore = Singleton<GroupStore>.Instance;
		if (groupStore.groupId == null)
		{
			return false;
		}
		if (groupId.HasValue)
		{
			return groupId.Value == groupStore.groupId.Value;
		}
		return !string.IsNullOrEmpty(groupTag) && groupTag == groupStore.groupTag;
	}

	/// <summary>
	/// "[TAG]" in the clan colour when it is the player's own clan (by id, or by tag when the id is
	/// unknown), otherwise in the other colour; empty without a tag.
	/// </summary>
	public static string FormatTagWithColor(int? groupId, string groupTag, Color clanColor, Color otherColor)
	{
		if (string.IsNullOrEmpty(groupTag))
		{
			return string.Empty;
		}
		return Colorize(string.Format("[{0}]", groupTag), IsOwnClan(groupId, groupTag) ? clanColor : otherColor);
	}

	/// <summary>
	/// The coloured tag followed by the name in usernameColor; without includeTag the name alone.
	/// </summary>
	public static string FormatUsernameWithColor(string username, int? groupId, string groupTag, Color usernameColor, Color clanColor, Color otherColor, bool includeTag = true)
	{
		string name = Colorize(username, usernameColor);
		if (!includeTag || string.IsNullOrEmpty(groupTag))
		{
			return name;
		}
		return FormatTagWithColor(groupId, groupTag, clanColor, otherColor) + " " + name;
	}

	public static string FormatTagAndUsernameWithColor(string tagAndUsername, Color clanColor, Color otherColor)
	{
		string tag;
		string username;
		return FormatTagAndUsernameWithColor(tagAndUsername, clanColor, otherColor, out tag, out username);
	}

	/// <summary>
	/// Only the tag is coloured, by whether it is the player's own clan.
	/// </summary>
	public static string FormatTagAndUsernameWithColor(string tagAndUsername, Color clanColor, Color otherColor, out string tag, out string username)
	{
		SplitTagAndUsername(tagAndUsername, out tag, out username);
		if (string.IsNullOrEmpty(tag))
		{
			return username;
		}
		return FormatTagWithColor(null, tag, clanColor, otherColor) + " " + username;
	}

	/// <summary>
	/// Height in pixels of the screen strip above the safe area (a notch).
	/// </summary>
	public static float GetSafeAreaTop()
	{
		return Mathf.Max(0f, Screen.height - Screen.safeArea.yMax);
	}

	/// <summary>
	/// Height in pixels of the screen strip below the safe area.
	/// </summary>
	public static float GetSafeAreaBottom()
	{
		return Mathf.Max(0f, Screen.safeArea.yMin);
	}

	private static Reward.Type ToRewardType(ExtendedResourceType resourceType, out int rewardId)
	{
		if (resourceType == ExtendedResourceType.JEWEL)
		{
			rewardId = 0;
			return Reward.Type.JEWEL;
		}
		rewardId = (int)resourceType;
		return Reward.Type.RESOURCE;
	}

	public static Sprite GetIconFromExtendedResourceType(object caller, ExtendedResourceType resourceType, SizeVarientSprite.Size size)
	{
		int rewardId;
		Reward.Type rewardType = ToRewardType(resourceType, out rewardId);
		return AssetStore.Instance.GetRewardIconAsset(caller, rewardType, rewardId, size);
	}

	public static Sprite GetButtonIconFromExtendedResourceType(object caller, ExtendedResourceType resourceType)
	{
		int rewardId;
		Reward.Type rewardType = ToRewardType(resourceType, out rewardId);
		return AssetStore.Instance.GetRewardBtnAsset(caller, rewardType, rewardId);
	}

	/// <summary>
	/// How long ago a server timestamp was: "Just now" under a minute, else e.g. "5m ago",
	/// "2h ago", "3d ago" in its largest unit.
	/// </summary>
	public static string TimestampToTimeSince(long timestamp)
	{
		TimeSpan since = Singleton<TimeSyncStore>.Instance.CurrentServerTime - BaseUtility.TimestampToDateTime((double)timestamp);
		if (since.TotalSeconds < 60)
		{
			return new LocalizedString("Just now");
		}
		return string.Format(new LocalizedString("{0} ago"), FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(Math.Floor(since.TotalSeconds)), true, 1));
	}
}
