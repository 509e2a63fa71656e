/*
 * Issues lightweight read and polling requests. These cover a timing ping, lookups of single
 * combats, marches, activities, PvE and resource node instances, and periodic polls of user and
 * realm state. Each method builds its parameter dictionary and passes it to the shared remote
 * client with the given callbacks, and none keeps state. The three polling methods pass false as
 * an extra final argument to PerformRemoteCall, which the other calls here do not pass. Where a
 * typed packet is expected, the success callback goes through the base class Wrap.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class NonessentialManager : BaseManager
{
    public static void Ping(double? serverTimestamp = null, double? clientTimestamp = null, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null)
    {
        // Stays null when neither timestamp is given, so a bare ping sends no parameters. The
        // dictionary is created only when at least one value will be written, which keeps the two
        // writes below from hitting null.
        Dictionary<string, object> remoteParams = null;
        if (serverTimestamp.HasValue || clientTimestamp.HasValue)
        {
            remoteParams = new Dictionary<string, object>();
        }

        if (serverTimestamp.HasValue)
        {
            // Seconds are scaled to whole milliseconds and truncated by the cast, so 12.3456
            // becomes 12345.
            remoteParams["client_server_timestamp"] = (ulong)(serverTimestamp.Value * 1000);
        }

        if (clientTimestamp.HasValue)
        {
            remoteParams["client_device_timestamp"] = (ulong)(clientTimestamp.Value * 1000);
        }

        // Retry is fixed to false, and no parameter here can turn it on.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/ping/", 
            remoteParams,
            success,
            failure,
            retry:false);
    }

    public static void GetCombat(int instanceId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "instance_id", instanceId }
        };

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/get_combat",
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    /// <summary>
    /// One poll carries the object type and id together with the last notice id the caller holds.
    /// </summary>
    public static void PollWorldUserState(int objectType, int objectId, int noticesLastId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "object_type", objectType },
            { "object_id", objectId },
            { "notices_last_id", noticesLastId }            
        };


        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/world_user_state/",
            remoteCallParams, 
            success,
            failure,
            retry,
            false);
    }

    public static void PollSegmentsRealmState(IEnumerable<int> segmentIds, bool includeFutureObjects, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        // segmentIds is stored as given, without conversion to a list or string; encoding it is
        // left to the remote client.
        var remoteCallParams = new Dictionary<string, object>
        {
            { "segment_ids", segmentIds },
            { "include_future_objects", includeFutureObjects }
        };                  

        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/poll_segments_realm_state",
            remoteCallParams,
            success,
            failure,
            retry,
            false);
    }
    
    public static void PollClanRealmState(bool includeFutureObjects, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
         // Unlike the segment poll, no ids are sent, only the future-objects flag.
         var remoteCallParams = new Dictionary<string, object>
         {
             { "include_future_objects", includeFutureObjects }
         };      
        
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/poll_clan_realm_state/",
            remoteCallParams,
            success,
            failure,
            retry,
            false);
    }

    public static void GetUserMarch(int marchType, int marchId, 
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "march_type", marchType },
            { "march_id", marchId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/get_user_march",
            remoteCallParams, 
            success,
            failure,
            retry);
    }

    public static void GetUserActivity(int activityType, int activityId,
        RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true, bool autoPromptGroups = false)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "activity_type", activityType },
            { "activity_id", activityId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/get_user_activity",
            remoteCallParams,
            success,
            failure,
            retry);
    }

    /// <summary>
    /// success defaults to null here and is handed to Wrap either way.
    /// </summary>
    public static void GetWorldPveInstance(int pveInstanceId, RemoteSuccessCallback<SmallPvePacket> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "pve_instance_id", pveInstanceId }
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/nonessential/get_world_pve_instance",
            remoteCallParams,
            Wrap<SmallPvePacket>(success),
            failure,
            retry);
    }

    public static void GetResourceNodeInstance(int resourceNodeInstanceId, RemoteSuccessCallback<ResourceNodeInstancePacket> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var remoteCallParams = new Dictionary<string, object>
        {
            { "resource_node_instance_id", resourceNodeInstanceId }
        };
        // This lookup uses a game/world path rather than game/nonessential like the rest of the
        // class.
        KrakenApplication.Instance.remoteClient.PerformRemoteCall(
            "game/world/get_resource_node_instance",
            remoteCallParams,
            Wrap<ResourceNodeInstancePacket>(success),
            failure,
            retry);
    }
}
