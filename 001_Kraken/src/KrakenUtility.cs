using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Newtonsoft.Json.Linq;
using UnityEngine;

using JALMELIO.Extension;
using JALMELIO.Utility;

/// <summary>
/// The game's shared helpers: number, time, name and cost formatting, the default handling of
/// server responses, and the checks run before a march is set up.
/// </summary>
public static class KrakenUtility
{
	#region Number formatting
	/// <summary>
	/// The magnitude from which a number is shortened, by its suffix letter: k_KILO shortens
	/// 12500 to "12.5k"; NONE never shortens.
	/// </summary>
	public enum NameOfNumber
	{
		NONE = 0,
		k_KILO = 1,
		M_MILLION = 2,
		B_BILLION = 3,
		T_TRILLION = 4
	}

	/// <summary>
	/// The same magnitudes as NameOfNumber, as the inspector picks them.
	/// </summary>
	public enum IndexToNameOfNumberMapping
	{
		NONE = 0,
		KILO = 1,
		MILLION = 2,
		BILLION = 3,
		TRILLION = 4
	}

	private static readonly string[] NUMBER_SUFFIXES = { string.Empty, "k", "M", "B", "T" };

	public static NameOfNumber GetNameOfNumber(IndexToNameOfNumberMapping index)
	{
		return (NameOfNumber)(int)index;
	}

	/// <summary>
	/// Digits grouped by thousands: 1234567 gives "1,234,567".
	/// </summary>
	private static string GroupDigits(ulong value)
	{
		return value.ToString("#,0", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Shortens value with the largest suffix at or above shortenFrom that fits it, keeping
	/// decimals digits after the point. truncate cuts the digits off (1999 gives "1.9k"), otherwise
	/// they are rounded (1999 gives "2k"). Values below shortenFrom's magnitude are grouped instead.
	/// </summary>
	private static string Shorten(ulong value, NameOfNumber shortenFrom, int decimals, bool hideTrailingDecimalZero, bool truncate)
	{
		if (shortenFrom == NameOfNumber.NONE)
		{
			return GroupDigits(value);
		}

		int magnitude = NUMBER_SUFFIXES.Length - 1;
		double divisor = Math.Pow(1000, magnitude);
		while (magnitude > 0 && value < divisor)
		{
			magnitude--;
			divisor /= 1000;
		}
		if (magnitude < (int)shortenFrom)
		{
			return GroupDigits(value);
		}

		double factor = Math.Pow(10, decimals);
		double scaled = value / divisor * factor;
		scaled = truncate ? Math.Floor(scaled) : Math.Round(scaled, MidpointRounding.AwayFromZero);
		// Rounding up may reach the next magnitude: 999950 gives "1M", not "1000k".
		if (!truncate && scaled >= 1000 * factor && magnitude < NUMBER_SUFFIXES.Length - 1)
		{
			magnitude++;
			scaled = Math.Round(scaled / 1000, MidpointRounding.AwayFromZero);
		}

		string format = decimals > 0 ? "0." + new string(hideTrailingDecimalZero ? '#' : '0', decimals) : "0";
		return (scaled / factor).ToString(format, CultureInfo.InvariantCulture) + NUMBER_SUFFIXES[magnitude];
	}

	/// <summary>
	/// The digits grouped ("12,500"), as a cost box reads back; with abbreviation, thousands and
	/// more are shortened ("12.5k"; without full, "12k").
	/// </summary>
	public static string FormatDecimal(this long value, bool abbreviation = false, bool full = true)
	{
		string sign = value < 0 ? "-" : string.Empty;
		ulong magnitude = value < 0 ? (ulong)(-(value + 1)) + 1 : (ulong)value;
		return sign + FormatDecimal(magnitude, abbreviation, full);
	}

	public static string FormatDecimal(this ulong value, bool abbreviation = false, bool full = true)
	{
		if (!abbreviation)
		{
			return GroupDigits(value);
		}
		return Shorten(value, NameOfNumber.k_KILO, full ? 1 : 0, true, false);
	}

	/// <summary>
	/// Shortened only from shortenFrom's magnitude up; NONE keeps every digit. negative writes the
	/// amount as a loss ("-1,200").
	/// </summary>
	public static string FormatDecimal(this long value, NameOfNumber shortenFrom, bool hideTrailingDecimalZero = true, bool negative = false)
	{
		bool below = value < 0;
		ulong magnitude = below ? (ulong)(-(value + 1)) + 1 : (ulong)value;
		return FormatDecimal(magnitude, shortenFrom, hideTrailingDecimalZero, negative != below && magnitude != 0);
	}

	public static string FormatDecimal(this ulong value, NameOfNumber shortenFrom, bool hideTrailingDecimalZero = true, bool negative = false)
	{
		string text = Shorten(value, shortenFrom, 1, hideTrailingDecimalZero, false);
		return negative && value != 0 ? "-" + text : text;
	}

	public static string FormatDecimal(this double value, NameOfNumber shortenFrom, bool hideTrailingDecimalZero = true, bool negative = false)
	{
		return FormatDecimal((long)Math.Round(value), shortenFrom, hideTrailingDecimalZero, negative);
	}

	/// <summary>
	/// Like FormatDecimal, but a shortened number is cut, never rounded up, so an amount shown is
	/// never more than the amount held: 1999 gives "1.9k".
	/// </summary>
	public static string FormatTruncatedDecimal(this long value, bool hideTrailingDecimalZero = true, bool shortenNumbers = true)
	{
		string sign = value < 0 ? "-" : string.Empty;
		ulong magnitude = value < 0 ? (ulong)(-(value + 1)) + 1 : (ulong)value;
		return sign + Shorten(magnitude, shortenNumbers ? NameOfNumber.k_KILO : NameOfNumber.NONE, 1, hideTrailingDecimalZero, true);
	}

	/// <summary>
	/// Troop counts keep every digit below a million ("12,500"), and are shortened from there
	/// ("1.2M").
	/// </summary>
	public static string FormatTroopCount(this ulong value)
	{
		return Shorten(value, NameOfNumber.M_MILLION, 1, true, false);
	}

	/// <summary>
	/// A count of items gained or spent, with its sign: "+5", "-3"; zero reads "+0" with
	/// positiveZero, "0" otherwise.
	/// </summary>
	public static string FormatItemCount(int count, bool positiveZero = false, bool abbreviation = true, bool full = true)
	{
		string number = FormatDecimal(Math.Abs((long)count), abbreviation, full);
		if (count > 0 || (count == 0 && positiveZero))
		{
			return "+" + number;
		}
		return count < 0 ? "-" + number : number;
	}

	/// <summary>
	/// A fractional value with up to one decimal, "12.5" ("12" when whole with
	/// hideTrailingDecimalZero); shortenNumbers shortens thousands and more as FormatDecimal does.
	/// </summary>
	public static string FormatDouble(double value, bool hideTrailingDecimalZero = true, bool shortenNumbers = false)
	{
		double magnitude = Math.Abs(value);
		string sign = value < 0 ? "-" : string.Empty;
		if (shortenNumbers && magnitude >= 1000)
		{
			return sign + Shorten((ulong)Math.Round(magnitude), NameOfNumber.k_KILO, 1, hideTrailingDecimalZero, false);
		}
		return sign + magnitude.ToString(hideTrailingDecimalZero ? "#,0.#" : "#,0.0", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A fraction as a percentage: 0.125 gives "12.5%"; at least minDecimals and at most
	/// maxDecimals digits after the point.
	/// </summary>
	public static string FormatPercentage(this float fraction, int minDecimals = 0, int maxDecimals = 1)
	{
		maxDecimals = Math.Max(minDecimals, maxDecimals);
		string format = "#,0";
		if (maxDecimals > 0)
		{
			format += "." + new string('0', minDecimals) + new string('#', maxDecimals - minDecimals);
		}
		return ((double)fraction * 100).ToString(format, CultureInfo.InvariantCulture) + "%";
	}

	/// <summary>
	/// A store price as the platform's store gives it, e.g. "$19.99", trimmed, with the no-break
	/// spaces some stores put between amount and currency turned into plain spaces, which every
	/// game font has.
	/// </summary>
	public static string FormatCurrency(string price)
	{
		if (string.IsNullOrEmpty(price))
		{
			return string.Empty;
		}
		return price.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
	}
	#endregion

	#region Time formatting
	/// <summary>
	/// Shown where a time cannot be computed yet.
	/// </summary>
	public const string DEFAULT_TIME_STRING = "--:--";

	/// <summary>
	/// A clock-style span: "1:05:03", or padded "01:05:03"; spans under an hour leave out the
	/// hours ("5:03"; padded "00:05:03"). With showDays a span of a day or more starts with its
	/// days ("2d 01:05:03"), otherwise the hours run on ("49:05:03"). Negative spans show as zero.
	/// </summary>
	public static string FormatTimeSpan(this TimeSpan span, bool padded = false, bool showDays = true)
	{
		if (span < TimeSpan.Zero)
		{
			span = TimeSpan.Zero;
		}

		long totalSeconds = (long)span.TotalSeconds;
		long days = showDays ? totalSeconds / 86400 : 0;
		long hours = (totalSeconds - days * 86400) / 3600;
		long minutes = totalSeconds / 60 % 60;
		long seconds = totalSeconds % 60;

		string clock;
		if (padded)
		{
			clock = string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
		}
		else if (hours > 0 || days > 0)
		{
			clock = string.Format("{0}:{1:00}:{2:00}", hours, minutes, seconds);
		}
		else
		{
			clock = string.Format("{0}:{1:00}", minutes, seconds);
		}

		if (days > 0)
		{
			return string.Format(new LocalizedString("{0}d {1}"), days, clock);
		}
		return clock;
	}

	/// <summary>
	/// A span in its largest units: "1d 4h", "5m 3s", "45s". unitCount is how many units are shown
	/// (0 shows two); dropZeroUnits leaves out zero units after the first ("1h" rather than
	/// "1h 0m"). Seconds are rounded up, so a timer never reads zero while time is left.
	/// </summary>
	public static string FormatAbbreviatedTimeSpan(this TimeSpan span, bool dropZeroUnits = false, int unitCount = 0)
	{
		if (unitCount <= 0)
		{
			unitCount = 2;
		}

		long totalSeconds = span <= TimeSpan.Zero ? 0 : (long)Math.Ceiling(span.TotalSeconds);
		long[] values = { totalSeconds / 86400, totalSeconds / 3600 % 24, totalSeconds / 60 % 60, totalSeconds % 60 };
		string[] units = { new LocalizedString("d"), new LocalizedString("h"), new LocalizedString("m"), new LocalizedString("s") };

		int first = 0;
		while (first < values.Length - 1 && values[first] == 0)
		{
			first++;
		}

		var builder = new StringBuilder();
		for (int i = first; i < values.Length && i < first + unitCount; i++)
		{
			if (i > first && dropZeroUnits && values[i] == 0)
			{
				continue;
			}
			if (builder.Length > 0)
			{
				builder.Append(' ');
			}
			builder.Append(values[i]).Append(units[i]);
		}
		return builder.ToString();
	}

	/// <summary>
	/// A duration in seconds with its units written out: "1 hour 5 minutes", "30 seconds".
	/// </summary>
	public static string FormatFullTimeSpan(int seconds)
	{
		seconds = Math.Max(seconds, 0);
		int[] values = { seconds / 86400, seconds / 3600 % 24, seconds / 60 % 60, seconds % 60 };
		string[] singular = { new LocalizedString("{0} day"), new LocalizedString("{0} hour"), new LocalizedString("{0} minute"), new LocalizedString("{0} second") };
		string[] plural = { new LocalizedString("{0} days"), new LocalizedString("{0} hours"), new LocalizedString("{0} minutes"), new LocalizedString("{0} seconds") };

		var parts = new List<string>();
		for (int i = 0; i < values.Length; i++)
		{
			if (values[i] > 0)
			{
				parts.Add(string.Format(values[i] == 1 ? singular[i] : plural[i], values[i]));
			}
		}
		if (parts.Count == 0)
		{
			parts.Add(string.Format(plural[3], 0));
		}
		return string.Join(" ", parts.ToArray());
	}

	/// <summary>
	/// A server timestamp as the device's local date and time, e.g. "2026-12-14 09:30".
	/// </summary>
	public static string TimestampToLocalTime(long timestamp)
	{
		DateTime local = BaseUtility.TimestampToDateTime((double)timestamp).ToLocalTime();
		return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
	}
	#endregion

	#region Text formatting
	public static string ToTitleCase(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
	}

	/// <summary>
	/// A realm coordinate as players read it and as chat turns into a map link: "X: 12 Y: 34".
	/// </summary>
	public static string FormatCoordinate(this int x, int y)
	{
		return RealmCoordinate.ToString(x, y);
	}

	/// <summary>
	/// "[TAG] name", or just the name without a clan.
	/// </summary>
	public static string FormatUserName(this string username, int? groupId, string groupTag)
	{
		if (string.IsNullOrEmpty(groupTag))
		{
			return username;
		}
		return string.Format("[{0}] {1}", groupTag, username);
	}

	/// <summary>
	/// Splits a name the server sends as "[TAG]name" or "[TAG] name"; a name without a tag gives an
	/// empty tag.
	/// </summary>
	public static void SplitTagAndUsername(string tagAndUsername, out string tag, out string username)
	{
		tag = string.Empty;
		username = tagAndUsername ?? string.Empty;
		if (username.StartsWith("["))
		{
			int close = username.IndexOf(']');
			if (close > 0)
			{
				tag = username.Substring(1, close - 1);
				username = username.Substring(close + 1).TrimStart();
			}
		}
	}
	#endregion

	#region Layout
	public const string UI_LAYER = "UI";

	/// <summary>
	/// Buildings shown in UI have their sprite renderers drawn through a UIMaterialRenderer with
	/// their meshes, instead of being hidden.
	/// </summary>
	public static readonly bool SpriteToUIMaterialParticipater = true;

	/// <summary>
	/// City sprites lower on screen are nearer and draw over the ones above them.
	/// </summary>
	private const float SORTING_ORDER_PER_UNIT = 10f;
	/// <summary>
	/// City overlays (progress bars, bubbles) draw over every building, in the same near-first
	/// order among themselves.
	/// </summary>
	private const int CITY_OVERLAY_SORTING_OFFSET = 10000;

	public static int BuildingTransformToSortingOrder(Transform transform)
	{
		return Mathf.RoundToInt(-transform.position.y * SORTING_ORDER_PER_UNIT);
	}

	public static int CityOverlayTransformToSortingOrder(Transform transform)
	{
		return CITY_OVERLAY_SORTING_OFFSET + BuildingTransformToSortingOrder(transform);
	}
	#endregion

	public static readonly HashSet<SiteType> wonderSiteTypes = new HashSet<SiteType> { SiteType.WONDER_MAJOR, SiteType.WONDER_SUB };

	#region Coloured names, screen and icons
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
	#endregion

	#region Realm
	/// <summary>
	/// Site state of a site that has appeared on the map but cannot be marched on yet.
	/// </summary>
	private const int SITE_STATE_SPAWNING = 2;

	/// <summary>
	/// How long a march from the player's city takes to (x, y), at speed tiles per second; without
	/// a speed, at the speed of all the city's troops without dragons.
	/// </summary>
	public static string GetMarchTimeToSite(int x, int y, float speed = 0f)
	{
		Site citySite = Singleton<RealmStore>.Instance.UserCitySite;
		if (citySite == null)
		{
			return DEFAULT_TIME_STRING;
		}
		if (speed <= 0f)
		{
			var cityTroops = new Dictionary<int, ulong>();
			foreach (var kvp in Singleton<TroopStore>.Instance.cityTroops)
			{
				cityTroops[kvp.Key] = kvp.Value;
			}
			speed = CombatMath.CalculateMarchSpeed(cityTroops, new List<int>(), AttributeContext.NONE);
		}
		if (speed <= 0f)
		{
			return DEFAULT_TIME_STRING;
		}

		float distance = Vector2.Distance(new Vector2(citySite.x, citySite.y), new Vector2(x, y));
		return FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(Math.Ceiling(distance / speed)), true, 0);
	}

	/// <summary>
	/// A new march needs a free march slot: fewer marches out than the MARCH_SLOTS attribute
	/// allows. Otherwise the player is told so and false is returned.
	/// </summary>
	public static bool PreMarchCheck()
	{
		int marchSlots = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.MARCH_SLOTS);
		if (Singleton<RealmStore>.Instance.userMarches.Count >= marchSlots)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("No March Slots"),
				string.Format(new LocalizedString("All {0} of your march slots are in use. Wait for a march to return, or research more march slots."), marchSlots),
				null, null);
			return false;
		}
		return true;
	}

	/// <summary>
	/// A player who owns dragons needs one of them at home to lead a march; the player is told so
	/// when all are away. A player without dragons marches with troops alone.
	/// </summary>
	public static bool CheckMarchHero()
	{
		bool ownsHero = false;
		foreach (var userHero in Singleton<HeroStore>.Instance.userHeroes.Values)
		{
			if (UserHero.CanSendHero(userHero))
			{
				return true;
			}
			ownsHero |= UserHero.IsOwned(userHero);
		}
		if (!ownsHero)
		{
			return true;
		}
		KrakenScreenController.Instance.ShowAlertModal(
			new LocalizedString("No Dragons Home"),
			new LocalizedString("All of your dragons are away. Wait for one to return home before sending a march."),
			null, null);
		return false;
	}

	/// <summary>
	/// Scouting needs a scout level (SCOUT_LEVEL attribute) of at least one.
	/// </summary>
	public static bool CheckScoutLevel()
	{
		if (Singleton<AttributeStore>.Instance.Query(AttributeType.SCOUT_LEVEL) < 1f)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Cannot Scout"),
				new LocalizedString("Research scouting before sending scouts."),
				null, null);
			return false;
		}
		return true;
	}

	/// <summary>
	/// A site that is still appearing on the map cannot be marched on yet.
	/// </summary>
	public static bool CheckSpawningState(Site site)
	{
		if (site != null && site.ActiveState == SITE_STATE_SPAWNING)
		{
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Not Yet"),
				string.Format(new LocalizedString("{0} is still appearing. Try again in a moment."), site.displayName),
				null, null);
			return false;
		}
		return true;
	}

	private static bool CheckEnergy(int energyRequired)
	{
		Energy energy;
		int available = Singleton<ResourceStore>.Instance.userEnergy.TryGetValue((int)EnergyType.PVE, out energy) ? energy.DisplayedAmount : 0;
		if (available < energyRequired)
		{
			InventoryService.PveEnergyLink(energyRequired - available);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Attacking a monster of this level costs the energy of its definition, lowered by the
	/// player's energy efficiency for that level; without enough, the energy items open instead.
	/// </summary>
	public static bool CheckPveEnergy(int level)
	{
		foreach (var pve in Singleton<TechTreeStore>.Instance.techTree.pves.Values)
		{
			if (pve.level == level)
			{
				int energyRequired = (int)Singleton<AttributeStore>.Instance.QuerySingleIndexed(
					pve.EnergyEfficiencyAttributeType, pve.energyCost,
					AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL,
					AttributeTarget.PER_PVE_LEVEL, level);
				return CheckEnergy(energyRequired);
			}
		}
		return true;
	}

	public static bool CheckLandPveEnergy(LandPve landPve)
	{
		return landPve == null || CheckEnergy(landPve.energyCost);
	}

	/// <summary>
	/// Acting against another player drops the player's own shield, so a shielded player confirms
	/// first; unshielded, the action runs at once.
	/// </summary>
	public static void ConfirmIfShielded(string actionName, Action action)
	{
		if (!WorldService.IsUserShielded)
		{
			action();
			return;
		}
		KrakenScreenController.Instance.ShowConfirmationModal(
			string.Format(new LocalizedString("{0}?"), actionName),
			string.Format(new LocalizedString("Your city is shielded. If you {0}, your shield will be removed. Continue?"), actionName.ToLower()),
			null, action, null);
	}
	#endregion

	#region Remote callbacks
	/// <summary>
	/// Error messages now shown by a default failure callback, so that callbacks that do not ignore
	/// this cache show the same error once while it is open.
	/// </summary>
	private static readonly HashSet<string> shownErrors = new HashSet<string>();

	/// <summary>
	/// Restart prompts already reported, so each error id is reported once per run.
	/// </summary>
	private static readonly HashSet<string> reportedRestartErrors = new HashSet<string>();

	/// <summary>
	/// The server's message for a failed call (the "exception" of its body), else the transport's.
	/// </summary>
	public static string GetErrorMessage(JObject data, string message)
	{
		if (data != null)
		{
			JToken exception = data["exception"];
			if (exception != null && exception.Type == JTokenType.String && !string.IsNullOrEmpty((string)exception))
			{
				return (string)exception;
			}
		}
		return string.IsNullOrEmpty(message) ? (string)new LocalizedString("Something went wrong. Please try again.") : message;
	}

	/// <summary>
	/// Logs a failed call with its body and returns the message to show.
	/// </summary>
	public static string LogFailure(JObject data, string message)
	{
		string error = GetErrorMessage(data, message);
		Logging.LogWarning("Remote call failed: {0} ({1})", error, data != null ? data.ToString(Newtonsoft.Json.Formatting.None) : "no body");
		return error;
	}

	private static void EndToastBlocks(ToastType[] blockedToasts)
	{
		if (blockedToasts == null || KrakenScreenController.Instance == null)
		{
			return;
		}
		foreach (ToastType toastType in blockedToasts)
		{
			KrakenScreenController.Instance.toastOverlay.EnableCategory(toastType);
		}
	}

	/// <summary>
	/// Stops the caller's activity indicator, lets the toasts blocked for the call through again,
	/// then hands the data to onSuccess.
	/// </summary>
	public static RemoteSuccessCallback<JObject> GetDefaultSuccessCallback(this GameObject feedbackObject, Action<JObject> callback = null, ToastType[] blockedToasts = null)
	{
		return GetDefaultSuccessCallback<JObject>(feedbackObject, callback, blockedToasts);
	}

	public static RemoteSuccessCallback<T> GetDefaultSuccessCallback<T>(this GameObject feedbackObject, Action<T> callback, ToastType[] blockedToasts = null)
	{
		return (data) =>
		{
			if (feedbackObject != null)
			{
				ActivityIndicatorController.StopActivityIndicator(feedbackObject);
			}
			EndToastBlocks(blockedToasts);
			if (callback != null)
			{
				callback(data);
			}
		};
	}

	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback()
	{
		return GetDefaultFailureCallback(null);
	}

	/// <summary>
	/// Logs the failure and stops the feedback object's activity indicator (unless not
	/// isCancellable: then the callback ends it). Then callback handles the failure; without one
	/// the server's message is shown, in a toast when toastPreset gives the toast's text, else in
	/// an alert, unless skipAlert. Unless ignoreCache, an error already on screen is not shown
	/// again.
	/// </summary>
	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback(this GameObject feedbackObject, Action<JObject, string> callback = null, string toastPreset = null, bool skipAlert = false, bool isCancellable = true, bool ignoreCache = true)
	{
		return (data, message) =>
		{
			if (feedbackObject != null && isCancellable)
			{
				ActivityIndicatorController.StopActivityIndicator(feedbackObject);
			}
			string error = LogFailure(data, message);
			if (callback != null)
			{
				callback(data, message);
				return;
			}
			// Before the game's screen exists (signing in) there is nowhere to show it; it is logged.
			if (skipAlert || KrakenScreenController.Instance == null || (!ignoreCache && !shownErrors.Add(error)))
			{
				return;
			}
			if (toastPreset != null)
			{
				var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.Generic, null);
				toast.arguments = new object[] { toastPreset };
				KrakenScreenController.Instance.toastOverlay.EnqueueToast(toast);
				shownErrors.Remove(error);
				return;
			}
			KrakenScreenController.Instance.ShowAlertModal(
				new LocalizedString("Oops!"), error, null,
				() => shownErrors.Remove(error));
		};
	}

	/// <summary>
	/// The default failure handling that also lets the toasts blocked for the call through again.
	/// </summary>
	public static RemoteFailureCallback<JObject> GetDefaultFailureCallback(this GameObject feedbackObject, Action<JObject, string> callback, ToastType[] blockedToasts)
	{
		RemoteFailureCallback<JObject> failure = GetDefaultFailureCallback(feedbackObject, callback, (string)null);
		return (data, message) =>
		{
			EndToastBlocks(blockedToasts);
			failure(data, message);
		};
	}

	/// <summary>
	/// For data the client should have but lacks: reports errorId to the server once per run and
	/// asks the player to restart; dismissing runs onDismiss, then restarts the game.
	/// </summary>
	public static void PromptToRestartGame(string errorId, string message, string title = null, Action onDismiss = null)
	{
		Logging.LogError("Restart prompted: {0}: {1}", errorId, message);
		if (reportedRestartErrors.Add(errorId) && KrakenApplication.Instance != null)
		{
			KrakenApplication.Instance.feedbackManager.SendDebugInfo("restart prompt - " + errorId + " - " + message, null, null, true);
		}
		// Before the game's screen exists the player cannot be asked; the error stays logged and
		// reported, and the caller goes on as after a dismissal, without a restart.
		if (KrakenScreenController.Instance == null)
		{
			if (onDismiss != null)
			{
				onDismiss();
			}
			return;
		}
		KrakenScreenController.Instance.ShowAlertModal(
			title ?? new LocalizedString("Something Went Wrong"), message, null,
			() =>
			{
				if (onDismiss != null)
				{
					onDismiss();
				}
				KrakenApplication.Instance.Restart();
			},
			new LocalizedString("RESTART"));
	}
	#endregion
}
