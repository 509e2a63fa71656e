/*
 * Reports each remote push notification back to the server as tracking data. A single instance
 * survives scene loads and listens to the notification service while enabled. A notification the
 * app was launched from is acknowledged as a user action, and one received otherwise as a
 * background event. The acknowledgement reads an id and a type from the notification JSON and
 * sends them with the player's user id.
 */
using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Extension;

using JALMELIO.Notification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoxelBusters.NativePlugins;

public class NotificationTrackingController : UnregisteredSingletonBehaviour<NotificationTrackingController>
{
    /// <summary>
    /// Kept between calls, so the last known user id is still sent when the user store has no game
    /// user.
    /// </summary>
    private int? userId;

    private void Awake()
    {
        // A later copy destroys itself immediately, which keeps the first instance as the only
        // one.
        if (_instance != null)
        {
            DestroyImmediate(gameObject);
        }
        else
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }

    void OnEnable()
    {
        NotificationService.DidLaunchWithRemoteNotificationEvent += OnLaunchedWithRemoteNotification;
        NotificationService.DidReceiveRemoteNotificationEvent += OnReceivedRemoteNotification;
    }

    void OnDisable()
    {
        NotificationService.DidLaunchWithRemoteNotificationEvent -= OnLaunchedWithRemoteNotification;
        NotificationService.DidReceiveRemoteNotificationEvent -= OnReceivedRemoteNotification;
    }

    void OnLaunchedWithRemoteNotification(CrossPlatformNotification notification)
    {
        Debug.LogError("Launched with notification: "+BaseUtility.DictToString(notification.UserInfo));
        SendNotificationAcknowledgement(notification, NotificationAcknowledgementType.USER);
    }

    void OnReceivedRemoteNotification(CrossPlatformNotification notification)
    {
        Debug.LogError("Received notification: " + BaseUtility.DictToString(notification.UserInfo));
        SendNotificationAcknowledgement(notification, NotificationAcknowledgementType.BACKGROUND);
    }

    void SendNotificationAcknowledgement(CrossPlatformNotification notification, NotificationAcknowledgementType ackType)
    {
        var id = -1;
        var type = -1;

        var notificationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(notification.Json);

        // iOS
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // On iOS the fields may sit under a payload object. If that entry is not a JSON
            // object, the cast or conversion exception is caught and the top-level data is used
            // instead.
            try
            {
                var payloadObject = (JObject)notificationData.GetValueOrNull("payload");
                if (payloadObject != null)
                {
                    notificationData = payloadObject.ToObject<Dictionary<string, object>>();
                }
            }
            catch (InvalidCastException)
            {
            }
            catch (JsonSerializationException)
            {
            }
        }

        // id and type stay -1 when their keys are missing. A value that is present but not an
        // integer string makes int.Parse throw.
        if (notificationData.ContainsKey("id")) // Android
        {
            id = int.Parse(notificationData["id"].ToString());
        }
        else if (notificationData.ContainsKey("apns_id")) // iOS
        {
            id = int.Parse(notificationData["apns_id"].ToString());
        }

        if (notificationData.ContainsKey("type"))
        {
            type = int.Parse(notificationData["type"].ToString());
        }

        if (UserStore.Instance != null && UserStore.Instance.gameUser != null)
        {
            userId = UserStore.Instance.gameUser.userId;
        }

        PushNotificationManager.TrackGCM(id, (int)ackType, type, userId);
    }
}
