/*
 * Registers, unregisters and tracks device push tokens for Apple and Google push services, and
 * queries channel subscription, all through the remote client. Enable and disable for both
 * services share GetPushNotificationParams, which pairs the token with the application's ClientId
 * as bundle_id; those four calls do not ask the client to attach the user id. Each tracking method
 * has a short overload that forwards a null userId. APNS tracking passes a timeout override of 15,
 * which GCM tracking does not.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class PushNotificationManager : BaseManager
{
    // 开启Apple Push Notification。如果是新的token，会开启一个新的推送项。
    // token: Apple Device Token。参考：https://developer.apple.com/library/ios/documentation/NetworkingInternet/Conceptual/RemoteNotificationsPG/Chapters/IPhoneOSClientImp.html
    public static void EnableAPNS(string token, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Enable and disable build the same two-key dictionary; only the endpoint differs.
        var _args = GetPushNotificationParams(token);
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/apns/enable/", _args, success, failure, retry);
    }

    // 关闭Apple Push Notification。如果是有效的token，会关闭指定推送项，否则关闭此用户下的所有推送项
    // token: Apple Device Token。参考：https://developer.apple.com/library/ios/documentation/NetworkingInternet/Conceptual/RemoteNotificationsPG/Chapters/IPhoneOSClientImp.html
    public static void DisableAPNS(string token, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = GetPushNotificationParams(token);
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/apns/disable/", _args, success, failure, retry);
    }

    // 跟踪Apple Push Notification
    // type: 0代表程序运行中；1代表程序从点击推送启动
    public static void TrackAPNS(int apnsId, int actionId, int type, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Forwards a null userId, so user_id is left out of the arguments.
        TrackAPNS(apnsId, actionId, type, default(int?), success, failure, retry);
    }

    // 跟踪Apple Push Notification
    // type: 0代表程序运行中；1代表程序从点击推送启动
    public static void TrackAPNS(int apnsId, int actionId, int type, int? userId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "apns_id", apnsId },
            { "action_id", actionId },
            { "type", type },
        };
        // The caller's user_id is sent when it supplies one. When absent, needsUserId sends the
        // signed-in user's id.
        if (userId != default(int?))
        {
            _args["user_id"] = userId.Value;
        }
        // overwriteTimeout: 15 is given for this call alone, in whatever unit the remote client
        // uses.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/apns/track/", _args, success, failure, retry, needsUserId: true, overwriteTimeout: 15);
    }

    // 开启Google Cloud Messaging。如果是新的token，会开启一个新的推送项。
    // token: Google GCM Registration ID。用GCM库时在RegById方法的回调函数里面获得
    public static void EnableGCM(string token, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = GetPushNotificationParams(token);
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/gcm/enable/", _args, success, failure, retry);
    }

    // 关闭Google Cloud Messaging。如果是有效的token，会关闭指定推送项，否则关闭此用户下的所有推送项
    // token: Google GCM Registration ID。用GCM库时在RegById方法的回调函数里面获得
    public static void DisableGCM(string token, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = GetPushNotificationParams(token);
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/gcm/disable/", _args, success, failure, retry);
    }

    // 跟踪Google Cloud Messaging
    // type: 0代表程序运行中；1代表程序从点击推送启动
    public static void TrackGCM(int gcmId, int actionId, int type, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Same delegation as TrackAPNS: a null userId keeps user_id out of the arguments.
        TrackGCM(gcmId, actionId, type, default(int?), success, failure, retry);
    }

    // 跟踪Google Cloud Messaging
    // type: 0代表程序运行中；1代表程序从点击推送启动
    public static void TrackGCM(int gcmId, int actionId, int type, int? userId, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "gcm_id", gcmId },
            { "action_id", actionId },
            { "type", type },
        };
        // Same rule as TrackAPNS: user_id is added only when the caller gives one.
        if (userId != default(int?))
        {
            _args["user_id"] = userId.Value;
        }
        // No overwriteTimeout is passed here, so the remote client's own timeout setting applies.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/gcm/track/", _args, success, failure, retry, needsUserId: true);
    }

    // 服务器是否具有该频道
    // 成功返回: ResponsePacket<bool>
    public static void IsSubscribed(int channelId, RemoteSuccessCallback<ResponsePacket<bool>> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "channel_id", channelId },
        };
        // Success is wrapped so the caller receives a ResponsePacket<bool> rather than raw JSON.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/push_notification/is_subscribed/", _args, Wrap(success), failure, retry, needsUserId: true);
    }

    /// <summary>
    /// Builds a new dictionary on each call, so one caller's arguments never share an instance with
    /// another's.
    /// </summary>
    private static Dictionary<string, object> GetPushNotificationParams(string token)
    {
        return new Dictionary<string, object>
        {
            { "bundle_id", KrakenApplication.Instance.ClientId },
            { "token", token },
        };
    }
}
