/*
 * Keeps notification state in step with the player's preference and the OS permission. Register
 * and Unregister attach or detach the native plugin's events, request or drop remote
 * notifications, and enable or disable the device token on the game server. The registered flag
 * turns a repeated call into a plain listener refresh. Most registration paths end with
 * TriggerRegistrationUpdatedEvent, which raises OnRegistrationUpdated on the main thread. Local
 * notifications are tracked by type and event id, so scheduling one again replaces the earlier
 * one, and cancelling it uses the plugin's notification id.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Frankfort.Threading;

using JALMELIO;
using JALMELIO.Utility;

using VoxelBusters.NativePlugins;

public class PushNotificationService
{
    /// <summary>
    /// Called when the local registration state has been updated including as a result of user interaction with Unity layer.
    /// </summary>
    public static event System.Action OnRegistrationUpdated;

    /// <summary>
    /// Cached so the same delegate instance is dispatched each time, instead of allocating a new
    /// closure per call.
    /// </summary>
    private static ThreadDispatchDelegate _triggerRegistrationUpdatedEventDispatchDelegate;
    private static void TriggerRegistrationUpdatedEvent()
    {
        // Dispatching to the main thread means handlers run there, whichever thread (plugin
        // callback or network response) triggered the update.
        Loom.DispatchToMainThread(_triggerRegistrationUpdatedEventDispatchDelegate ??
            (_triggerRegistrationUpdatedEventDispatchDelegate = delegate
            {
                // With no subscribers the event is null, so invoking it unchecked would throw.
                if (OnRegistrationUpdated != null)
                {
                    OnRegistrationUpdated();
                }
            }));
    }

    public static bool IsGranted()
    {
        // EnabledNotificationTypes is a flags value; any nonzero bit (alert, sound or badge)
        // counts as granted by the OS.
        return NPBinding.NotificationService.EnabledNotificationTypes() > 0;
    }

    public static bool IsEnabled()
    {
        // Enabled needs both OS permission and the in-game preference; if either is off, the
        // result is false.
        return IsGranted() && PreferenceStore.Instance.notificationEnabled;
    }

    /// <summary>
    /// Null means unknown: not yet checked, or reset by Unregister. True or false is the last
    /// answer from the server or from registration.
    /// </summary>
    static bool? serverRegistered = null;

    public static bool? IsServerRegistered()
    {
        return serverRegistered;
    }

    private static RemoteSuccessCallback<ResponsePacket<Boolean>> _checkServerRegistrationSuccessDelegate;

    public static void CheckServerRegistration()
    {
        // The success callback is cached like the dispatch delegate. On success the server's
        // boolean becomes serverRegistered; on failure the value stays as it was, but listeners
        // are still notified so they can refresh.
        PushNotificationManager.IsSubscribed(KrakenApplication.Instance.ChannelId, _checkServerRegistrationSuccessDelegate ?? (_checkServerRegistrationSuccessDelegate = delegate (ResponsePacket<Boolean> response)
        {
            serverRegistered = response.response;
            TriggerRegistrationUpdatedEvent();
        }), KrakenUtility.GetDefaultFailureCallback(null, delegate (JObject data, String error)
        {
            TriggerRegistrationUpdatedEvent();
        }));
    }

    /// <summary>
    /// The preference is saved before UpdateRegistration reads it, which then registers or
    /// unregisters to match.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        PreferenceStore.Instance.notificationEnabled = enabled;
        UpdateRegistration(true, true);
    }

    static bool registered = false;

    public static void Register()
    {
        // A second Register only re-notifies listeners. Without this guard the plugin handlers
        // would be added again and fire twice per notification.
        if (registered)
        {
            TriggerRegistrationUpdatedEvent();
            return;
        }
        // Set before the plugin calls, so Schedule accepts local notifications from here on, even
        // before a device token arrives.
        registered = true;

        NotificationService.DidFinishRegisterForRemoteNotificationEvent += OnRemoteNotificationsRegistered;
        NotificationService.DidLaunchWithLocalNotificationEvent += OnLaunchFromLocalNotification;
        NotificationService.DidLaunchWithRemoteNotificationEvent += OnLaunchFromRemoteNotification;
        NotificationService.DidReceiveLocalNotificationEvent += OnReceivedLocalNotification;
        NotificationService.DidReceiveRemoteNotificationEvent += OnReceivedRemoteNotification;

        NPBinding.NotificationService.RegisterNotificationTypes(VoxelBusters.NativePlugins.NotificationType.Alert | VoxelBusters.NativePlugins.NotificationType.Sound | VoxelBusters.NativePlugins.NotificationType.Badge);
        // The token comes back later through OnRemoteNotificationsRegistered, which sends it to
        // the server.
        NPBinding.NotificationService.RegisterForRemoteNotifications();

        TriggerRegistrationUpdatedEvent();
    }

    public static void Unregister()
    {
        if (!registered)
        {
            TriggerRegistrationUpdatedEvent();
            return;
        }

        registered = false;
        NotificationService.DidFinishRegisterForRemoteNotificationEvent -= OnRemoteNotificationsRegistered;
        NotificationService.DidLaunchWithLocalNotificationEvent -= OnLaunchFromLocalNotification;
        NotificationService.DidLaunchWithRemoteNotificationEvent -= OnLaunchFromRemoteNotification;
        NotificationService.DidReceiveLocalNotificationEvent -= OnReceivedLocalNotification;
        NotificationService.DidReceiveRemoteNotificationEvent -= OnReceivedRemoteNotification;

        NPBinding.NotificationService.UnregisterForRemoteNotifications();

        // A null token means EnableGCM was never called with one, so there is nothing to disable
        // on the server.
        if (_deviceToken != null)
        {
            PushNotificationManager.DisableGCM(_deviceToken,
                OnKrakenUnRegistrationSuccess, OnKrakenUnRegistrationFailure);
        }

        // Local notifications already handed to the OS are cancelled, then the tracking dictionary
        // is cleared.
        NPBinding.NotificationService.CancelAllLocalNotification();
        notifications.Clear();
        // Server state is unknown again until CheckServerRegistration or a new registration
        // reports it.
        serverRegistered = null;
        TriggerRegistrationUpdatedEvent();
    }

    static void OnKrakenUnRegistrationSuccess(JObject data)
    {
        Logging.Log("UnRegistered Push Notifications with Kraken Server");
    }

    static void OnKrakenUnRegistrationFailure(JObject data, string message)
    {
        Logging.LogError("Error when disabling push notifications: " + message);
    }

    public static void UpdateRegistration(bool showGrantPromptIfNotDenied = false, bool showSystemDeniedPromptIfStillDenied = false)
    {
        if (PreferenceStore.Instance.notificationEnabled)
        {
            Register();
        }
        else
        {
            Unregister();
        }
    }

    private static void ShowGrantPrompt()
    {
        // The conversation overlay is paused while the modal is up and resumed in the callback on
        // both Yes and Not Now.
        KrakenScreenController.Instance.conversationOverlayController.PauseConversation();
        // One metric object is reused for the prompt count and the later registered-from-prompt
        // count.
        ClientMetric metric = new ClientMetric();
        LogMetric(metric, "ui.push-notification.register-prompt");
        System.Action<bool> callback = delegate (bool confirmed)
        {
            if (confirmed)
            {
                // Records whether registration already existed. Only then can denial be checked
                // here, because a fresh Register reports denial later through
                // OnRemoteNotificationsRegistered.
                bool _registered = registered;
                Register();
                LogMetric(metric, "ui.push-notification.registered-from-prompt");
                if (_registered && !IsGranted())
                {
                    ShowNotificationsDeniedAlert();
                    PreferenceStore.Instance.notificationGrantDenied = true;
                    TriggerRegistrationUpdatedEvent();
                }
            }
            else
            {
                TriggerRegistrationUpdatedEvent();
            }
            KrakenScreenController.Instance.conversationOverlayController.ResumeConversation();
        };
        var modal = KrakenScreenController.Instance.ShowModal<FancyConfirmationModalController>(new LocalizedString("Turn Notifications On?"),
            new LocalizedString("Notifications are good for you, me, and all your little villager buddies down there. Do them a favour and turn these on.\n\nYou can always customize them later on in your settings."),
            new LocalizedString("Not Now"), new LocalizedString("Yes!"), callback);
        // The modal is shown first without a sprite. The character icon is set when the asset
        // loads, and left unset if it comes back null.
        AssetBundleService.GetStoryCharacterAssetAsync(modal, "Quest_Giver_Olga", delegate (StoryCharacterAsset characterAsset)
        {
            if (characterAsset != null)
            {
                modal.SetSprite(characterAsset.questIcon);
            }
        }, true);
    }

    /// <summary>
    /// Logs client metrics.
    /// </summary>
    /// <param name="metric">The client metric to be logged.</param>
    /// <param name="name">Name of the metric.</param>
    static void LogMetric(ClientMetric metric, string name)
    {
        // Each metric records a single occurrence (value 1, counting type) under the formatted
        // name.
        metric.SetValues(KrakenApplication.Instance.clientMetrics.FormatMetricName(name), 1, ClientMetric.MetricType.COUNTING);
        KrakenApplication.Instance.clientMetrics.AddMetric(metric);
    }

    /// <summary>
    /// Outer key is the notification type, inner key the event id. Types without an event id use 0,
    /// which the single-argument IsScheduled and Unschedule overloads rely on.
    /// </summary>
    static Dictionary<LocalNotificationType, Dictionary<int, CrossPlatformNotification>> notifications = new Dictionary<LocalNotificationType, Dictionary<int, CrossPlatformNotification>>();

    public static bool IsScheduled(LocalNotificationType type)
    {
        return IsScheduled(type, 0);
    }

    public static bool IsScheduled(LocalNotificationType type, int eventId)
    {
        // The type is checked first, so a type never scheduled returns false instead of throwing
        // on the indexer.
        return notifications.ContainsKey(type) && notifications[type].ContainsKey(eventId);
    }

    public static void Schedule(LocalNotificationOptions options)
    {
        // Before Register has run, nothing is scheduled or tracked, so calls made while
        // notifications are off are dropped silently.
        if (!registered)
        {
            return;
        }

        // Scheduling the same type and event id again cancels the earlier OS notification first,
        // so at most one is pending per key.
        if (IsScheduled(options.type, options.eventId))
        {
            Unschedule(options.type, options.eventId);
        }

        var userInfo = new Dictionary<string, string>();
        var ios = new CrossPlatformNotification.iOSSpecificProperties();
        ios.BadgeCount = 1;
        var android = new CrossPlatformNotification.AndroidSpecificProperties();
        android.ContentTitle = UnityEngine.Application.productName;
        android.TickerText = options.text;
        android.LargeIcon = options.icon;
        // The Android tag joins the enum name and event id; for example, EventRemind1hour with
        // event 42 gives "EventRemind1hour-42".
        android.Tag = options.type + "-" + options.eventId;
        android.BadgeCount = 1;
        var notif = new CrossPlatformNotification();
        notif.AlertBody = options.text;
        // Fires delay seconds from now in local time, so the default delay of 0 fires at once.
        notif.FireDate = System.DateTime.Now.AddSeconds(options.delay);
        notif.UserInfo = userInfo;
        notif.iOSProperties = ios;
        notif.AndroidProperties = android;

        if (!notifications.ContainsKey(options.type))
        {
            notifications[options.type] = new Dictionary<int, CrossPlatformNotification>();
        }

        // The stored object is what Unschedule and UnscheduleAll later ask for the notification id
        // when cancelling.
        NPBinding.NotificationService.ScheduleLocalNotification(notif);
        notifications[options.type][options.eventId] = notif;
    }

    public static void Unschedule(LocalNotificationType type)
    {
        Unschedule(type, 0);
    }

    public static void Unschedule(LocalNotificationType type, int eventId)
    {
        if (IsScheduled(type, eventId))
        {
            string notifId = notifications[type][eventId].GetNotificationID();
            // A null id skips the OS cancel, but the entry is still removed from tracking.
            if (notifId != null)
            {
                NPBinding.NotificationService.CancelLocalNotification(notifId);
            }
            notifications[type].Remove(eventId);
        }
    }

    /// <summary>
    /// Returns how many tracked notifications of this type had a fire date not yet passed. For
    /// example, three tracked with one already past returns 2. All of them are cancelled either
    /// way, and the type's entries are cleared.
    /// </summary>
    public static int UnscheduleAll(LocalNotificationType type)
    {
        int num = 0;
        System.DateTime now = System.DateTime.Now;
        if (notifications.ContainsKey(type))
        {
            int[] keys = new int[notifications[type].Count];
            notifications[type].Keys.CopyTo(keys, 0);
            for (int i = 0; i < keys.Length; i++)
            {
                CrossPlatformNotification notif = notifications[type][keys[i]];
                if (notif.FireDate >= now)
                    num++;
                string notifId = notif.GetNotificationID();
                if (notifId != null)
                {
                    NPBinding.NotificationService.CancelLocalNotification(notifId);
                }
            }
            notifications[type].Clear();
        }
        return num;
    }

    public static void UnscheduleAll()
    {
        // Cancels pending OS notifications, clears those already shown and forgets every tracked
        // one, without changing registration.
        NPBinding.NotificationService.CancelAllLocalNotification();
        NPBinding.NotificationService.ClearNotifications();
        notifications.Clear();
    }

    /// <summary>
    /// Clears the icon badge.
    /// </summary>
	public static void ClearIconBadge()
    {
        // Zero removes the badge that each scheduled notification sets to 1.
        NPBinding.Utility.SetApplicationIconBadgeNumber(0);
    }

    /// <summary>
    /// Clears the notifications.
    /// </summary>
	public static void ClearNotifications()
    {
        NPBinding.NotificationService.ClearNotifications();
    }

    static void OnLaunchFromLocalNotification(CrossPlatformNotification notification)
    {
    }

    static void OnLaunchFromRemoteNotification(CrossPlatformNotification notification)
    {
    }

    static void OnReceivedLocalNotification(CrossPlatformNotification notification)
    {
    }

    static void OnReceivedRemoteNotification(CrossPlatformNotification notification)
    {
    }

    static void OnKrakenRegistrationSuccess(JObject data)
    {
        Logging.Log("Registered Push Notifications with Kraken Server");
        serverRegistered = true;

        TriggerRegistrationUpdatedEvent();
    }

    static void OnKrakenRegistrationFailure(JObject data, string message)
    {
        Logging.LogError("Error when enabling push notifications: " + message);

        TriggerRegistrationUpdatedEvent();
    }

    static string _deviceToken = null;

    static void OnRemoteNotificationsRegistered(string deviceToken, string error)
    {
        // A non-empty error means OS registration failed. It is logged, the denied alert is shown,
        // and the error with whatever token came back is sent as debug data.
        if (!string.IsNullOrEmpty(error))
        {
            Logging.LogError("Push Notifications Registration Error: {0}", error);

            ShowNotificationsDeniedAlert();

            Dictionary<string, object> debugData = new Dictionary<string, object>()
            {
                {"error", error},
                {"token", deviceToken}
            };

            KrakenApplication.Instance.feedbackManager.SendDebugData("PushNotificationRegistration", debugData);
        }
        else
        {
            // The token is kept so Unregister can later disable it on the server.
            _deviceToken = deviceToken;
            PushNotificationManager.EnableGCM(deviceToken,
                OnKrakenRegistrationSuccess, OnKrakenRegistrationFailure);

            // A token can arrive while the OS still has every notification type off. The player is
            // then told to enable them in settings, and the denial is recorded in preferences.
            if (!IsGranted())
            {
                ShowNotificationsDeniedAlert();
                if (PreferenceStore.Instance != null)
                {
                    PreferenceStore.Instance.notificationGrantDenied = true;
                }
            }
        }

        // Listeners are notified on both the error and the success path.
        TriggerRegistrationUpdatedEvent();
    }

    private static void ShowNotificationsDeniedAlert()
    {
        if (KrakenScreenController.Instance != null)
        {
            KrakenScreenController.Instance.ShowAlertModal((string)new LocalizedString("Uh oh"),
                (string)new LocalizedString("Your villagers are anxious. To warn you of incoming attacks and important updates, enable notifications from Settings > Notifications > Heckfire."));
        }
    }
}
