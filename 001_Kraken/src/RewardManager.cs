/*
 * Sends chest requests by instance id: UnlockChest spends a key on a chest and hands back raw
 * JSON, and CollectChest opens an unlocked chest and wraps its reply as a RewardCollectingPacket.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class RewardManager : BaseManager
{
    // 消耗一个钥匙尝试打开宝箱
    public static void UnlockChest(int instanceId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Both chest calls send only instance_id, so the endpoint alone separates spending a key
        // from collecting rewards.
        var _args = new Dictionary<string, object>
        {
            { "instance_id", instanceId },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/reward/unlock_user_reward_container/", _args, success, failure, retry, needsUserId: true);
    }

    // 打开已经解锁的宝箱, 返回宝箱开出的奖励
    public static void CollectChest(int instanceId, RemoteSuccessCallback<RewardCollectingPacket> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "instance_id", instanceId },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/reward/collect_user_reward_container/", _args, Wrap(success), failure, retry, needsUserId: true);
    }
}
