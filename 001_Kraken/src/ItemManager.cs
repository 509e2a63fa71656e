/*
 * Sends item purchase, speedup and relic crafting requests. Each method builds a string-keyed
 * dictionary of ints and bools and passes it, with the raw JObject callbacks, to
 * KrakenApplication.Instance.remoteClient.PerformRemoteCall. Every method here defaults retry to
 * false, so retry is passed as true only when a caller supplies it.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class ItemManager : BaseManager {
    public static void PurchaseItemsWithPoints(int itemId, int amount, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "item_id", itemId },
            { "amount", amount }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/item/purchase_items_with_points/", args,
            success, failure, retry);
    }

    /// <summary>
    /// SpeedupResearch names its target by research_id and level. The two troop speedups below send
    /// no target at all, only the token id, amount and expected completion timestamp.
    /// </summary>
    public static void SpeedupResearch(int researchId, int level, int speedupTokenId, int amount, int expectedCompletionDateTimestamp, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "research_id", researchId },
            { "level", level },
            { "speedup_token_id", speedupTokenId },
            { "amount", amount },
            { "expected_completion_date", expectedCompletionDateTimestamp }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/item/speedup_research/", args,
            success, failure, retry);
    }

    /// <summary>
    /// SpeedupTroopTraining and SpeedupTroopHealing build identical dictionaries, so only the
    /// endpoint path tells the two requests apart.
    /// </summary>
    public static void SpeedupTroopTraining(int speedupTokenId, int amount, int expectedCompletionDateTimestamp, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "speedup_token_id", speedupTokenId },
            { "amount", amount },
            { "expected_completion_date", expectedCompletionDateTimestamp }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/item/speedup_troop_training/", args,
            success, failure, retry);
    }

    public static void SpeedupTroopHealing(int speedupTokenId, int amount, int expectedCompletionDateTimestamp, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "speedup_token_id", speedupTokenId },
            { "amount", amount },
            { "expected_completion_date", expectedCompletionDateTimestamp }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/item/speedup_troop_healing/", args,
            success, failure, retry);
    }

    /// <summary>
    /// recipeCount and usePoints are sent as given, with no check here that recipeCount is
    /// positive. For example, relic 8, recipe 2, count 3 and no points send relic_id 8, recipe_id
    /// 2, recipe_count 3 and use_points false.
    /// </summary>
    public static void CraftRelic(int relicId, int recipeId, int recipeCount, bool usePoints, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false) {
        Dictionary<string, object> args = new Dictionary<string, object>() {
            { "relic_id", relicId },
            { "recipe_id", recipeId },
            { "recipe_count", recipeCount },
            { "use_points", usePoints }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/item/craft_relic/", args,
            success, failure, retry);
    }
}
