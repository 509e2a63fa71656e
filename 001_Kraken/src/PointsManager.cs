/*
 * Spends points to finish timed work early or to buy items and reward containers, one static
 * method per server endpoint. Each method packs the ids that name its target into a new dictionary
 * and passes it, with the callbacks, to the shared remote client. Speedups default to retrying,
 * while BuyItem and BuyChest default to no retry. Most replies are raw JObject callbacks; the
 * march speedup and the chest purchase wrap typed packets through the base class Wrap.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class PointsManager : BaseManager
{
    public static void BuyResearchSpeedup(int researchId, int level, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Both the research id and the level are sent, so the speedup targets one specific level
        // of that research.
        var remoteCallParams = new Dictionary<string, object>
        {
            { "research_id", researchId },
            { "level", level }	
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_research_speedup/",
            remoteCallParams,
            success,
            failure, 
            retry);
    }

    /// <summary>
    /// No target id is sent: this uses the PerformRemoteCall overload that takes no parameter
    /// dictionary. The healing speedup below works the same way.
    /// </summary>
    public static void BuyTroopTrainingSpeedup(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_troop_training_speedup/",
            success,
            failure,
            retry);
    }

    public static void BuyTroopHealingSpeedup(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_troop_healing_speedup/", 
            success,
            failure,
            retry);
    }

    public static void BuyItem(int itemId, int count, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false)
    {
        // count buys several of one item in a single request; for example, itemId 7 with count 3
        // sends {item_id: 7, count: 3}.
        var remoteCallParams = new Dictionary<string, object>
        {
            { "item_id", itemId },
            { "count", count }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_item/",
            remoteCallParams,
            success,
            failure, 
            retry);
    }

    /// <summary>
    /// The march is named by type and id together, with the same keys as the march lookup, and the
    /// reply comes back as a UserMarchPacket via Wrap.
    /// </summary>
    public static void BuyMarchSpeedup(int marchType, int marchId, 
        RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "march_type", marchType },
            { "march_id", marchId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_march_speedup/",
            remoteCallParams,
            Wrap<UserMarchPacket>(success),
            failure,
            retry);
    }

    public static void BuyHeroRecoverySpeedup(int heroType, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "hero_type", heroType }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_hero_recovery_speedup",
            remoteCallParams,
            success,
            failure,
            retry);
    }

    public static void BuyCraftingSpeedup(int equipmentId, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "equipment_id", equipmentId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_crafting_speedup/",
            remoteCallParams,
            success,
            failure,
            retry);
    }

    public static void BuyUnlockingSpeedup(int chestInstanceId, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // The chest instance id is sent under the generic key "instance_id", not a chest-specific
        // name.
        var remoteCallParams = new Dictionary<string, object>
        {
            { "instance_id", chestInstanceId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_unlocking_speedup/",
            remoteCallParams,
            success,
            failure,
            retry);
    }

    /// <summary>
    /// Sends only the container id to the buy_reward_container endpoint; the reply is wrapped as a
    /// RewardCollectingPacket.
    /// </summary>
    public static void BuyChest(int rewardContainerId, 
        RemoteSuccessCallback<RewardCollectingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "reward_container_id", rewardContainerId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/points/buy_reward_container/",
            remoteCallParams,
            Wrap<RewardCollectingPacket>(success),
            failure,
            retry);
    }
}
