/*
 * Sends resource actions to the remote client: reporting taps with the resource amounts they
 * produced, claiming recovery and long-uncollected resources, and spending resource tokens or PvE
 * energy items. Every call asks the client to attach the user id. The two item-spending calls
 * default retry to false; the others default it to true.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class ResourceManager : BaseManager
{
    // 记录玩家点击, 产生战斗资源和伤病士兵数量
    // creations_by_type: 与点击所复写之前所有点击所产生的creation累加起来, 服务器端会进行数值补偿(与玩家等级有关)
    public static void CreateResource(int totalTaps, Dictionary<int, float> creationsByType, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // creationsByType is sent as one JSON string. For example, {2: 15.5} becomes {"2":15.5},
        // while totalTaps goes as a plain number.
        var _args = new Dictionary<string, object>
        {
            { "total_taps", totalTaps },
            { "creations_by_type", JsonConvert.SerializeObject(creationsByType) },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/resource/create_resources/", _args, success, failure, retry, needsUserId: true);
    }

    // 领取紧急资源
    public static void ClaimRecoveryResources(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/resource/claim_recovery_resources/", success, failure, retry, needsUserId: true);
    }

    // 使用资源令牌
    public static void UseResourceTokens(int resourceTokenId, int amount, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false)
    {
        // retry defaults to false for this call, unlike the claim and collect calls in this class.
        var _args = new Dictionary<string, object>
        {
            { "resource_token_id", resourceTokenId },
            { "amount", amount },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/resource/use_resource_tokens/", _args, success, failure, retry, needsUserId: true);
    }

    // 使用pve体力道具
    public static void UsePveEnergyItems(int energyItemId, int amount, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = false)
    {
        // Same argument shape as UseResourceTokens: the item id and how many to use.
        var _args = new Dictionary<string, object>
        {
            { "energy_item_id", energyItemId },
            { "amount", amount },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/resource/use_pve_energy_items/", _args, success, failure, retry, needsUserId: true);
    }

    // 领取长时间未领取的资源
    public static void CollectUnlootableResources(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/resource/collect_unlootable_resources/", success, failure, retry, needsUserId: true);
    }
}
