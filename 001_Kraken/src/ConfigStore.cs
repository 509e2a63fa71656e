/*
 * Holds the server-sent game, device, asset-bundle and user configuration plus the cluster id.
 * When a "config" response arrives, it copies many GameConfig fields into flat properties. It also
 * converts a wait time into a premium point price by linear interpolation over a time-price table
 * sorted by seconds, and uses that for speedups and for buying missing resources. Cluster id and
 * game config updates push settings back into the remote client. Null configs are ignored, so the
 * previous values remain.
 */
using System.Collections.Generic;
using JALMELIO.Observation;
using UnityEngine;


public class ConfigStore : KrakenBaseStore<ConfigStore>
{
    /// <summary>
    /// Only GameConfig is observable. The flat properties below are plain copies that change when
    /// UpdateConfig runs.
    /// </summary>
    public ObservableObject<GameConfig> GameConfig { get; private set; }
    /// <summary>
    /// Sorted ascending by seconds in UpdateConfig, which ConvertSecondsToPoints relies on. It
    /// stays null until a config with pricing arrives.
    /// </summary>
    private List<GameConfig.TimePricePoint> timePointPrices;
    /// <summary>
    /// Lower bound applied to each production rate in GetResourcesPrice.
    /// </summary>
    private float minResourceConversionRate;
    public DeviceConfig DeviceConfig { get; private set; }
    public AssetBundleConfig AssetBundleConfig { get; private set; }
    public UserConfig UserConfig { get; private set; }
    public int ClusterId { get; private set; }

    public int startingLandId { get; private set; }
    public int maxBookmarkSlots { get; private set; }
    public int pingPeriod { get; private set; }
    public int noticesPollPeriod { get; private set; }
    public int mailPollPeriod { get; private set; }
    public int chatPollPeriod { get; private set; }
    public int userCityPollPeriod { get; private set; }
    public int worldPollPeriod { get; private set; }
    public int questsPollPeriod { get; private set; }
    public int competitionsPollPeriod { get; private set; }
    public int worldSegmentSubscriptionExpiryPeriod { get; private set; }

    public List<int> createGroupPrice { get; private set; }
    public int createGroupPoint { get; private set; }

    public List<int> postGroupCommentPrice { get; private set; }

    public bool storeEnabled { get; private set; }
    public bool storeIapPurchasesEnabled { get; private set; }
    public bool storePointsPurchasesEnabled { get; private set; }

    public int heroFormation { get; private set; }
    public int keysForClanChest { get; private set; }
    public int chatGlobalUnlockTownhallLevel { get; private set; }
    public int chatGroupUnlockTownhallLevel { get; private set; }

    public List<int> rallyDurations { get; private set; }

    public Dictionary<string, string> marchComponentTroopNameOverrides { get; private set; }
    public Dictionary<string, ulong> battleFuryDurations { get; private set; }
    public Dictionary<string, int> localPushCountLimits { get; private set; }

    public int tutorialSessionDuration { get; private set; }
    public bool restartAlerts { get; private set; }

    public bool forumEnabled { get; private set; }

    /// <summary>
    /// Collections start empty, so callers reading before the first config see empty lists and
    /// dictionaries rather than null.
    /// </summary>
    public ConfigStore() : base()
    {
        createGroupPrice = new List<int>();
        rallyDurations = new List<int>();

        marchComponentTroopNameOverrides = new Dictionary<string, string>();
        battleFuryDurations = new Dictionary<string, ulong>();
        localPushCountLimits = new Dictionary<string, int>();

        postGroupCommentPrice = new List<int>();

        storeTrx.Add(GameConfig = new ObservableObject<GameConfig>());

        KrakenApplication application = KrakenApplication.Instance;
        application.remoteClient.AddResponseHook<int>("cluster_id", this, UpdateClusterId);
        application.remoteClient.AddResponseHook<GameConfig>("config", this, UpdateConfig);
        application.remoteClient.AddResponseHook<DeviceConfig>("device_config", this, UpdateDeviceConfig);
        application.remoteClient.AddResponseHook<AssetBundleConfig>("asset_bundle_config", this, UpdateAssetBundleConfig);
        application.remoteClient.AddResponseHook<UserConfig>("user_config", this, UpdateUserConfig);

        UserConfig = new UserConfig();
    }

    public void UpdateClusterId(int clusterId)
    {
        ClusterId = clusterId;
        OnClusterIdUpdate();
    }

    /// <summary>
    /// The pricing fields update only when the config carries pricing, otherwise the earlier prices
    /// stay. Every other field is overwritten on each call.
    /// </summary>
    public void UpdateConfig(GameConfig config)
    {
        if (config == null)
        {
            return;
        }

        GameConfig.val = config;

        if (config.pricing != null)
        {
            timePointPrices = config.pricing.timePointPrices;
            // The list is the config's own object, so this sorts GameConfig.val's pricing table in
            // place as well.
            timePointPrices.Sort((p1, p2) => p1.seconds.CompareTo(p2.seconds));
            minResourceConversionRate = config.pricing.minResourceConversionRate;
            createGroupPrice = config.pricing.createGroupResources;
            createGroupPoint = config.pricing.createGroupPoint;
            postGroupCommentPrice = config.pricing.postGroupCommentResourcesCost;
        }

        startingLandId = config.startLandId;
        maxBookmarkSlots = config.maxBookmarkSlots;
        pingPeriod = config.pingPeriod;
        noticesPollPeriod = config.noticesPollPeriod;
        mailPollPeriod = config.mailPollPeriod;
        chatPollPeriod = config.chatPollPeriod;
        userCityPollPeriod = config.userCityPollPeriod;
        worldPollPeriod = config.worldPollPeriod;
        questsPollPeriod = config.questsPollPeriod;
        competitionsPollPeriod = config.competitionsPollPeriod;
        worldSegmentSubscriptionExpiryPeriod = config.worldSegmentSubscriptionExpiryPeriod;

        heroFormation = config.heroFormation;
        keysForClanChest = config.keysForClanChest;

        // These properties take the config's own collection objects, so the key filtering below
        // also changes the lists and dictionaries held by GameConfig.val.
        rallyDurations = config.rallyDurations;

        marchComponentTroopNameOverrides = config.marchComponentTroopNameOverrides;
        battleFuryDurations = config.battleFuryDurations;
        localPushCountLimits = config.localPushCountLimits;

        chatGlobalUnlockTownhallLevel = config.chatGlobalUnlockTownhallLevel;
        chatGroupUnlockTownhallLevel = config.chatGroupUnlockTownhallLevel;

        tutorialSessionDuration = config.tutorialSessionDuration;
        restartAlerts = config.restartAlerts;
        forumEnabled = config.forumEnabled;

        storeEnabled = config.iapEnabled;
        // With server-side IAP enabled the config decides both purchase flags. Otherwise in-app
        // purchases are allowed only on Android, while point purchases are always allowed.
        if (KrakenConfig.Instance.serverConfiguration.IAPEnabled)
        {
            storeIapPurchasesEnabled = config.storeIapPurchasesEnabled;
            storePointsPurchasesEnabled = config.storePointsPurchasesEnabled;
        }
        else
        {
            storeIapPurchasesEnabled = Application.platform == RuntimePlatform.Android;
            storePointsPurchasesEnabled = true;
        }

        // On a TestFlight build the config's values apply whatever the server configuration says.
        if (JALMELIO.Utility.TestFlight.IsTestFlight()) {
            storeIapPurchasesEnabled = config.storeIapPurchasesEnabled;
            storePointsPurchasesEnabled = config.storePointsPurchasesEnabled;
        }

        // Keys that don't parse as integers are dropped. They are collected first, because
        // removing entries while enumerating a Dictionary throws InvalidOperationException.
        var battleFuryKeysToRemove = new List<string>();
        foreach (var kv in battleFuryDurations)
        {
            int id;
            if (!int.TryParse(kv.Key, out id))
            {
                battleFuryKeysToRemove.Add(kv.Key);
            }
        }

        foreach (var key in battleFuryKeysToRemove)
        {
            battleFuryDurations.Remove(key);
        }

        var localPushCountLimitsKeysToRemove = new List<string>();
        foreach (var kv in localPushCountLimits)
        {
            int localId;
            if (!int.TryParse(kv.Key, out localId))
            {
                localPushCountLimitsKeysToRemove.Add(kv.Key);
            }
        }

        foreach (var key in localPushCountLimitsKeysToRemove)
        {
            localPushCountLimits.Remove(key);
        }

        // Runs after every field is copied, since it reads the new value back through GameConfig.
        OnConfigUpdate();
    }

    public void UpdateDeviceConfig(DeviceConfig deviceConfig)
    {
        if (deviceConfig == null)
        {
            return;
        }

        DeviceConfig = deviceConfig;
        OnDeviceConfigUpdate();
    }

    public void UpdateAssetBundleConfig(AssetBundleConfig assetBundleConfig)
    {
        if (assetBundleConfig == null)
        {
            return;
        }

        AssetBundleConfig = assetBundleConfig;
        OnAssetBundleConfigUpdate();
    }

    public void UpdateUserConfig(UserConfig userConfig)
    {
        if (userConfig == null)
        {
            return;
        }

        UserConfig = userConfig;
        OnUserConfigUpdate();
    }

    /// <summary>
    /// Time left is clamped at 0, so a completion time already past is priced as 0 seconds.
    /// </summary>
    public int GetSpeedupPrice(System.DateTime completionDateTime, bool allowFreeSpeedup)
    {
        long seconds = (long)Mathf.Max(0, (float)(completionDateTime - Singleton<TimeSyncStore>.Instance.CurrentServerTime).TotalSeconds);
        return ConvertSecondsToPoints(seconds, allowFreeSpeedup);
    }

    /// <summary>
    /// The free period is subtracted before pricing, and the result is floored at 0. It returns -1
    /// when no price table is loaded. A zero-second input still costs the first point's price.
    /// </summary>
    public int ConvertSecondsToPoints(long seconds, bool allowFreeSpeedup)
    {
        if (allowFreeSpeedup)
        {
			int freeSpeedupSeconds = (int)Singleton<AttributeStore>.Instance.Query(AttributeType.FREE_SPEEDUP_PERIOD);
            seconds = System.Math.Max(0, seconds - freeSpeedupSeconds);
        }

		if (timePointPrices == null || timePointPrices.Count <= 0) {
			return -1;
		}
		if (seconds < 0) {
			return 0;
		}

        int pricingIndex = 0;
		// Finds the first point with more seconds than the input. Inputs past the last point are
		// clamped to the last point's price, and inputs below the first point to the first's.
		for(pricingIndex = 0; pricingIndex < timePointPrices.Count; ++pricingIndex) {
			if (timePointPrices[pricingIndex].seconds > seconds) {
				break;
			}
		}

		if (pricingIndex >= timePointPrices.Count) {
			return timePointPrices[timePointPrices.Count - 1].points;
		} else if (pricingIndex == 0) {
			return timePointPrices[0].points;
		} else {
			// The previous point's seconds are at most the input, and the next point's seconds are
			// above it, so the divisor below is always positive.
			GameConfig.TimePricePoint startPoint = timePointPrices[pricingIndex - 1];
			GameConfig.TimePricePoint endPoint = timePointPrices[pricingIndex];

			// Multiplying by 1.0f first avoids integer division. For 120s this gives 10 +
			// 30/240*60 = 17.5, which rounds up to 18.
			float speedupCostFloat = startPoint.points + (endPoint.points - startPoint.points) * 1.0f / (endPoint.seconds - startPoint.seconds) * (seconds - startPoint.seconds);
			return Mathf.CeilToInt(speedupCostFloat);
		}
    }

    /// <summary>
    /// Each amount divided by its rate gives the seconds needed to produce it, and the slowest of
    /// the four sets the price. For example, gold 1000 at rate 10 needs 100s and food 300 at rate 5
    /// needs 60s, so 100s is priced. No free-speedup discount applies.
    /// </summary>
    public int GetResourcesPrice(int goldAmount, int foodAmount, int stoneAmount, int villagerAmount)
    {
        float goldRate = Mathf.Max(Singleton<ResourceStore>.Instance.displayedResources[1].rate, minResourceConversionRate);
        float foodRate = Mathf.Max(Singleton<ResourceStore>.Instance.displayedResources[2].rate, minResourceConversionRate);
        float stoneRate = Mathf.Max(Singleton<ResourceStore>.Instance.displayedResources[3].rate, minResourceConversionRate);
        float villagerRate = Mathf.Max(Singleton<ResourceStore>.Instance.displayedResources[4].rate, minResourceConversionRate);

        int conversionCostInSeconds = Mathf.Max(new int[] {
            Mathf.CeilToInt(goldAmount / goldRate),
            Mathf.CeilToInt(foodAmount / foodRate),
            Mathf.CeilToInt(stoneAmount / stoneRate),
            Mathf.CeilToInt(villagerAmount / villagerRate)
        });

        return ConvertSecondsToPoints(conversionCostInSeconds, false);
    }

    /// <summary>
    /// The index is 0 unless the target is a user city with a level. In that case it is the level
    /// minus the user's town hall level, clamped to the cost list. For example, level 12 against
    /// town hall 9 with 5 costs gives index 3, and level 7 gives index 0.
    /// </summary>
    public int GetScoutCost(Site site)
    {
        int scoutRes1Index = 0;
        if (site.siteType == SiteType.USER_CITY && site.level != null)
        {
            scoutRes1Index = Mathf.Max(0, Mathf.Min((int)site.level - Singleton<LandStore>.Instance.townHallLevel, (GameConfig.val.pricing.scoutRes1Costs.Count - 1)));
        }
        // GameConfig.val and its pricing must already be loaded, or this dereference fails.
        return GameConfig.val.pricing.scoutRes1Costs[scoutRes1Index];
    }
	
    private void OnClusterIdUpdate()
    {
        KrakenApplication application = KrakenApplication.Instance;
        // The remote client receives every cluster id update, including 0.
        application.remoteClient.ClusterId = ClusterId;
    }

    private void OnConfigUpdate()
    {
        KrakenApplication application = KrakenApplication.Instance;
        // Copies the config's wsRouteRequest flag onto the remote client after each config update.
        application.remoteClient.AllowUseExistingConnection = Singleton<ConfigStore>.Instance.GameConfig.val.wsRouteRequest;
    }

    private void OnDeviceConfigUpdate()
    {
    }

    private void OnAssetBundleConfigUpdate()
    {
    }

    private void OnUserConfigUpdate()
    {
    }
}
