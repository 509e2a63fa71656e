// Stand-in for Voxel Busters' Cross Platform Native Plugins (notifications, utility, settings): local notifications
// are kept in a list that can be read back; remote registration gives this device's push token; a push the device
// gets is handed to the app (as it runs, or tapped to open it) with its payload's fields at the top of its JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.StandIn;

namespace VoxelBusters.NativePlugins
{
    /// <summary>The kinds of notification an app may show.</summary>
    [Flags]
    public enum NotificationType
    {
        None = 0,
        Badge = 1 << 0,
        Sound = 1 << 1,
        Alert = 1 << 2
    }

    public static class NPBinding
    {
        private static readonly NotificationService notificationService = new NotificationService();
        private static readonly Utility utility = new Utility();

        public static NotificationService NotificationService
        {
            get { return notificationService; }
        }

        public static Utility Utility
        {
            get { return utility; }
        }
    }

    public class NotificationService
    {
        public delegate void RegisterForRemoteNotificationCompletion(string deviceToken, string error);

        public delegate void ReceivedNotificationResponse(CrossPlatformNotification notification);

        public static event RegisterForRemoteNotificationCompletion DidFinishRegisterForRemoteNotificationEvent;
        public static event ReceivedNotificationResponse DidLaunchWithLocalNotificationEvent;
        public static event ReceivedNotificationResponse DidLaunchWithRemoteNotificationEvent;
        public static event ReceivedNotificationResponse DidReceiveLocalNotificationEvent;
        public static event ReceivedNotificationResponse DidReceiveRemoteNotificationEvent;

        private readonly List<CrossPlatformNotification> scheduled = new List<CrossPlatformNotification>();
        private NotificationType enabledTypes;
        private int nextId = 1;
        private bool remoteRegistrationPending;

        /// <summary>The kinds of notification the app asks for; here they are granted.</summary>
        public void RegisterNotificationTypes(NotificationType notificationTypes)
        {
            enabledTypes = notificationTypes;
        }

        public NotificationType EnabledNotificationTypes()
        {
            return enabledTypes;
        }

        /// <summary>
        /// The answer, this device's token (one per installation, as a push service gives), comes on the next
        /// frame, unless the app unregisters first.
        /// </summary>
        public void RegisterForRemoteNotifications()
        {
            remoteRegistrationPending = true;
            Engine.Post(() =>
            {
                if (!remoteRegistrationPending)
                {
                    return;
                }
                remoteRegistrationPending = false;
                if (DidFinishRegisterForRemoteNotificationEvent != null)
                {
                    DidFinishRegisterForRemoteNotificationEvent("push-" + SystemInfo.deviceUniqueIdentifier, null);
                }
            });
        }

        public void UnregisterForRemoteNotifications()
        {
            remoteRegistrationPending = false;
        }

        /// <summary>
        /// A push this device got: handed to the running app, or, tapped in the tray, to the app it opens; on the next frame.
        /// </summary>
        public void ReceiveRemoteNotification(CrossPlatformNotification notification, bool tapped)
        {
            notification.remote = true;
            Engine.Post(() =>
            {
                ReceivedNotificationResponse handler = tapped ? DidLaunchWithRemoteNotificationEvent : DidReceiveRemoteNotificationEvent;
                if (handler != null)
                {
                    handler(notification);
                }
            });
        }

        /// <summary>Schedules the notification and gives it its id.</summary>
        public string ScheduleLocalNotification(CrossPlatformNotification notification)
        {
            notification.id = "local-" + nextId++;
            scheduled.Add(notification);
            return notification.id;
        }

        public void CancelLocalNotification(string notificationID)
        {
            scheduled.RemoveAll(n => n.id == notificationID);
        }

        public void CancelAllLocalNotification()
        {
            scheduled.Clear();
        }

        /// <summary>Removes the delivered notifications from the notification tray; scheduled ones stay.</summary>
        public void ClearNotifications()
        {
            scheduled.RemoveAll(n => n.FireDate <= DateTime.Now);
        }
    }

    public class CrossPlatformNotification
    {
        internal string id;
        internal bool remote;

        public string AlertBody { get; set; }

        public DateTime FireDate { get; set; }

        public IDictionary UserInfo { get; set; }

        public iOSSpecificProperties iOSProperties { get; set; }

        public AndroidSpecificProperties AndroidProperties { get; set; }

        /// <summary>
        /// The notification as JSON: its text, fire date and user info; a push's user info is its payload, whose
        /// fields (id, type, ...) stand at the top, beside its text, as the push service delivers them.
        /// </summary>
        public string Json
        {
            get
            {
                Dictionary<string, object> data = new Dictionary<string, object>
                {
                    { "alert-body", AlertBody },
                    { "fire-date", FireDate }
                };
                if (remote && UserInfo != null)
                {
                    foreach (DictionaryEntry entry in UserInfo)
                    {
                        data[entry.Key.ToString()] = entry.Value;
                    }
                }
                else
                {
                    data["user-info"] = UserInfo;
                }
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>The id given when it was scheduled; null before.</summary>
        public string GetNotificationID()
        {
            return id;
        }

        public class iOSSpecificProperties
        {
            public int BadgeCount { get; set; }
        }

        public class AndroidSpecificProperties
        {
            public string ContentTitle { get; set; }

            public string TickerText { get; set; }

            public string LargeIcon { get; set; }

            public string Tag { get; set; }

            public int BadgeCount { get; set; }
        }
    }

    public class Utility
    {
        public int ApplicationIconBadgeNumber { get; private set; }

        public void SetApplicationIconBadgeNumber(int badgeNumber)
        {
            ApplicationIconBadgeNumber = badgeNumber;
        }

        /// <summary>Opens the app's page in the store.</summary>
        public void OpenStoreLink(string applicationID)
        {
            if (string.IsNullOrEmpty(applicationID))
            {
                Debug.LogError("OpenStoreLink: no store identifier is set.");
                return;
            }
            Application.OpenURL("https://play.google.com/store/apps/details?id=" + Uri.EscapeDataString(applicationID));
        }
    }

    public static class NPSettings
    {
        private static readonly ApplicationSettings application = new ApplicationSettings();

        public static ApplicationSettings Application
        {
            get { return application; }
        }
    }

    /// <summary>The plug-in's application settings; the store identifier is unset unless a build sets it.</summary>
    public class ApplicationSettings
    {
        public string StoreIdentifier { get; set; }
    }
}
