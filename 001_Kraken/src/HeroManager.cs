/*
 * Issues hero-related requests through KrakenApplication.Instance.remoteClient.PerformRemoteCall.
 * Each method builds a string-keyed argument dictionary and passes the raw JObject success
 * callback straight through, without BaseManager.Wrap. Nothing is stored between calls, and the
 * caller learns the result only from the success or failure callback. The feed and speedup calls
 * default retry to false, and the three speedup calls also pass a fifth false argument to
 * PerformRemoteCall that the others omit.
 */
using JALMELIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class HeroManager : BaseManager {
    /// <summary>
    /// args stays null when heroType is null, so the request goes out with a null dictionary rather
    /// than an empty one. With heroType 3 it carries hero_type 3, the int? being boxed as a plain
    /// int.
    /// </summary>
    public static void GetHeroGamestate(int? heroType, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false) {
        Dictionary<string, object> args = null;
        if (heroType != null) {
            args = new Dictionary<string, object>() {
                { "hero_type", heroType }
            };
        }

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/gamestate/", args,
            success, failure, retry);
    }

    public static void HireHero(int heroType, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/hire/", args,
            success, failure, retry);
    }

    /// <summary>
    /// The map is serialized to a JSON string with JsonConvert and sent as a single text value, not
    /// as a nested object. Newtonsoft writes the int keys as strings, so {5: 10, 7: 2} becomes
    /// {"5":10,"7":2}. This overload targets feed_v2, while the three-int overload targets feed.
    /// </summary>
    public static void FeedHero(int heroType, Dictionary<int, int> counterUnitAmountMap, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "counter_unit_amount_map", JsonConvert.SerializeObject(counterUnitAmountMap) }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/feed_v2/", args,
            success, failure, retry);
    }

    /// <summary>
    /// Sends a single unit id and amount as separate int fields, whereas the map overload packs
    /// many pairs into one JSON string.
    /// </summary>
    public static void FeedHero(int heroType, int counterUnitId, int amount, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "counter_unit_id", counterUnitId },
            { "amount", amount }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/feed/", args,
            success, failure, retry);
    }

    public static void EquipHero(int heroType, int relicSlot, int relicId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool useIndicatorSmall = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "relic_slot", relicSlot },
            { "relic_id", relicId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/equip_relic/", args,
            success, failure, retry);
    }

    /// <summary>
    /// TierHero, BuyTierSpeedup and SpeedupTierUpWithTokens all send hero_type with expected_tier.
    /// RankHero and BuyRankSpeedup pair hero_type with expected_rank in the same way.
    /// </summary>
    public static void TierHero(int heroType, int expectedTier, bool usePoints, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool useIndicatorSmall = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "expected_tier", expectedTier },
            { "use_points", usePoints }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/tier_up/", args,
            success, failure, retry);
    }

    public static void BuyTierSpeedup(int heroType, int expectedTier, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "expected_tier", expectedTier }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/speedup_tier_up/", args,
            success, failure, retry, false);
    }

    /// <summary>
    /// expectedCompletionDateTimestamp is an int and goes out under the key
    /// expected_completion_date, without the timestamp suffix. The same key and int form appear in
    /// ItemManager's speedup calls.
    /// </summary>
    public static void SpeedupTierUpWithTokens(int heroType, int expectedTier, int speedupTokenId, int amount, int expectedCompletionDateTimestamp, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "expected_tier", expectedTier },
            { "speedup_token_id", speedupTokenId },
            { "amount", amount },
            { "expected_completion_date", expectedCompletionDateTimestamp }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/speedup_tier_up_with_tokens/", args,
            success, failure, retry, false);
    }

    public static void RankHero(int heroType, int expectedRank, bool usePoints, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool useIndicatorSmall = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "expected_rank", expectedRank },
            { "use_points", usePoints }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/rank_up/", args,
            success, failure, retry);
    }

    public static void BuyRankSpeedup(int heroType, int expectedRank, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "hero_type", heroType },
            { "expected_rank", expectedRank }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/hero/speedup_rank_up/", args,
            success, failure, retry, false);
    }
}
