/*
 * Sends purchase requests for research, troops, troop healing and local store products. Each
 * method packs its arguments into a dictionary and asks the remote client to attach the user id;
 * outcomes arrive through the callbacks. BuyLocalStoreProduct routes a typed
 * RewardCollectingPacket callback through the inherited Wrap and defaults retry to false. The
 * other three default retry to true and receive raw JObject replies.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class PurchaseManager : BaseManager
{
    // 购买科技
    public static void BuyResearch(int researchId, int level, bool usePoints, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "research_id", researchId },
            { "level", level },
            { "use_points", usePoints },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/purchase/buy_research/", _args, success, failure, retry, needsUserId: true);
    }

    // 购买军队
    // expected_troop_cap: 客户端希望购买后的最大士兵数
    // expected_training_cap: 客户端希望购买后的最大训练数
    public static void BuyTroops(int troopId, int amount, bool usePoints, ulong? expectedTroopCap, ulong? expectedTrainingCap, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "troop_id", troopId },
            { "amount", amount },
            { "use_points", usePoints },
        };
        // Each cap is added only when non-null, so a null leaves the key out entirely, while a
        // value of 0 is still sent.
        if (expectedTroopCap != default(ulong?))
        {
            _args["expected_troop_cap"] = expectedTroopCap;
        }
        if (expectedTrainingCap != default(ulong?))
        {
            _args["expected_training_cap"] = expectedTrainingCap;
        }
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/purchase/buy_troops/", _args, success, failure, retry, needsUserId: true);
    }

    // 购买治疗
    // troops: {troop_id: amount}
    public static void HealTroops(Dictionary<int, ulong> troops, bool usePoints, bool useEnergy, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // The troops map is serialized to a single JSON string before sending, with Json.NET
        // writing the int keys as strings. For example, {12: 300} becomes {"12":300}.
        var _args = new Dictionary<string, object>
        {
            { "troops", JsonConvert.SerializeObject(troops) },
            { "use_points", usePoints },
            { "use_energy", useEnergy },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/purchase/heal_troops/", _args, success, failure, retry, needsUserId: true);
    }

    // 用游戏币购买本地商品(只用于channel_version为金立版本的商品购买)
    // product_id: 商品id, 对应server_local_store_product的一个product_id
    public static void BuyLocalStoreProduct(string productId, RemoteSuccessCallback<RewardCollectingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = false)
    {
        var _args = new Dictionary<string, object>
        {
            { "product_id", productId },
        };
        // retry defaults to false here, unlike the other purchase calls. The success callback is
        // wrapped so it receives a RewardCollectingPacket.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/purchase/buy_local_store_product/", _args, Wrap(success), failure, retry, needsUserId: true);
    }
}
