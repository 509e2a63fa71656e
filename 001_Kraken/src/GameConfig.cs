using System;
using System.Collections.Generic;

/// <summary>
/// Game config loaded from the Json configuration file.
/// </summary>
public class GameConfig
{
    public class TimePricePoint
    {
        /// <summary>
        /// One price point: the cost in points for this many seconds.
        /// </summary>
        public long seconds;
        public int points;
    }

    public class PricingConfig
    {
        public List<TimePricePoint> timePointPrices;
        public float minResourceConversionRate;
        public int marchSpeedupPointCost;
        public int rallyMarchSpeedupPointCost;
        public int marchSpeedupSpeedBonus;
        public List<int> createGroupResources;
        public int createGroupPoint;
        public List<int> postGroupCommentResourcesCost;
        public int recallPointCost;
        public List<MarchType> freeDestinationRecalls;
        public List<int> scoutRes1Costs;
        public int usernameChangePointCost;
    }

    /// <summary>
    /// Description of how profile reward assets are displayed.
    /// </summary>
    public class ProfileRewardDisplayConfig
    {
        public Reward.Type rewardType;
        public int rewardId;
        public string category;
        public int categorySortOrder;
        public int sortOrder;
        public string displayName;

        public ProfileRewardDisplayConfig()
        {
            // Default display: resource reward 2 in "Uncategorized".
            rewardType = Reward.Type.RESOURCE;
            rewardId = 2;
            category = "Uncategorized";
        }

        public ProfileRewardDisplayConfig(Reward.Type rewardType, int rewardId, string category)
        {
            this.rewardType = rewardType;
            this.rewardId = rewardId;
            this.category = category;
        }
    }

// ===== Config settings =====

    /// <summary>
    /// Default disconnect tolerance in attempts (client tries this many times to reconnect automatically before
    /// it alerts the user so they can choose to continue reconnecting).
    /// </summary>
    public static readonly int DEFAULT_WS_DISCONNECT_TOLERANCE = 5;

    public PricingConfig pricing;    
    public int usernameMinLength = 4;
    public int usernameMaxLength = 16;
    public int maxBookmarkSlots;
    public int startLandId;
    public int heroFormation;
    public int keysForClanChest;
    public int tutorialRenameTokenId;

    public float marchSpeedBase;
    public Dictionary<string, string> marchComponentTroopNameOverrides;

    public Dictionary<string, ulong> battleFuryDurations;

    public Dictionary<string, int> localPushCountLimits;
    public int timerHelpsPollPeriod = 120;

    public float loadingTipsInterval;

    public List<int> rallyDurations;

    public bool forumEnabled;
    public bool iapEnabled;

    public int realmUnlockTownhallLevel;

    public Dictionary<string, int> unfoldingOverrides;

    public int pingPeriod;
    public int userCityPollPeriod;
    public int worldPollPeriod;
    /// <summary>
    /// Field initializers here are defaults, used when the JSON leaves the field out.
    /// </summary>
    public int worldSegmentSubscriptionExpiryPeriod = 60;
    public int rallyPollPeriod;
    public int questsPollPeriod;
    public int competitionsPollPeriod;
    public int noticesPollPeriod;

    public int chatGlobalUnlockTownhallLevel;
    public int chatGroupUnlockTownhallLevel;
    public int chatPollPeriod;
    public int mailPollPeriod;
    public float userWorldCompletionPollDelay;
    public float shardWorldCompletionPollDelay;
    public float userWorldDataPollDelay;
    public float shardWorldDataPollDelay;

    public bool wsRouteRequest;
    public bool wsPingEnabled;
    public string bundleTheme = string.Empty;

    /// <summary>
    /// Disconnect tolerance setting.
    /// </summary>
    public int wsDisconnectTolerance = -1;

    /// <summary>
    /// Display configurations for profile assets.
    /// </summary>
    public List<ProfileRewardDisplayConfig> profileRewardDisplays = new List<ProfileRewardDisplayConfig>();

    /// <summary>
    /// Controls whether StoreKit purchases are enabled.
    /// </summary>
    public bool storeIapPurchasesEnabled = true;

    /// <summary>
    /// Controls whether in-app purchases can be done with points.
    /// </summary>
    public bool storePointsPurchasesEnabled = true;

    /// <summary>
    /// Tutorial duration in seconds, ten minutes by default if not specified.
    /// </summary>
    public int tutorialSessionDuration = 600;    

    /// <summary>
    /// Setting for if restart alerts are enabled on the session.
    /// </summary>
    public bool restartAlerts = true;

    // Event: resource transport
    public bool eventResourceEnabled;
    /// <summary>
    /// A percentage, so 10 means 10%; null means not supplied.
    /// </summary>
    public int? eventResourceTaxRate; // percentage for transport assets

    public int WsDisconnectTolerance
    {
        get
        {
            // Any negative value, not only -1, uses DEFAULT_WS_DISCONNECT_TOLERANCE, which is 5.
            return this.wsDisconnectTolerance >= 0
                ? this.wsDisconnectTolerance
                : DEFAULT_WS_DISCONNECT_TOLERANCE;
        }
    }
}
