/*
 * Sends timer help requests to the remote client: listing help requests, asking the alliance for
 * help on one timer type, and sending help to one member or to every pending request. The two send
 * calls share one endpoint. The send-all form carries no arguments and first flags the TimerStore
 * to clear its group help requests on update. Every call except the listing asks the client to
 * attach the user id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class TimerManager : BaseManager
{
    // 查询阻塞队列内处于帮助期内的计时器
    // return: current_server_time, timer_help_requests, help_send_timeused
    public static void GetTimerHelpRequests(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/timer/get_timer_help_requests/", success, failure, retry);
    }

    // 请求联盟帮助. 联盟帮助
    // timer_type: 0: build, 1: research, 2: training, 3: healing, 4: clearance, 5: repair, 6: evacuation
    public static void RequestTimerHelps(int timerType, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Type 6 is rewritten to 5 before sending, so RequestTimerHelps(6) and
        // RequestTimerHelps(5) both post timer_type 5. All other values pass unchanged.
        if (timerType == 6)
        {
            timerType = 5;
        }
        var _args = new Dictionary<string, object>
        {
            { "timer_type", timerType },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/timer/request_timer_helps/", _args, success, failure, retry, needsUserId: true);
    }

    // 一键加速联盟成员
    // recipient_id: 求助方玩家id
    // timer_type: 0: build, 1: research, 2: training, 3: healing, 4: clearance 5: repair
    // slot: 需要帮助队列的位置
    public static void SendTimerHelps(int recipientId, int timerType, int slot, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "recipient_id", recipientId },
            { "timer_type", timerType },
            { "slot", slot },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/timer/send_timer_helps/", _args, success, failure, retry, needsUserId: true);
    }

    // 加速联盟求助
    // 自动将求助队列中的加速信息添加至待发送队列，然后统一发送
    public static void SendTimerHelpsAll(RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var store = Singleton<TimerStore>.Instance;
        // The Singleton instance may be null, so the flag is set only when a store exists. The
        // flag is set before the request goes out, and this method does not reset it if the
        // request fails.
        if (store != null) store.ClearGroupHelpRequestsOnUpdate = true;
        // Same endpoint as SendTimerHelps but with no arguments, so no recipient, type or slot is
        // sent.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/timer/send_timer_helps/", success, failure, retry, needsUserId: true);
    }
}
