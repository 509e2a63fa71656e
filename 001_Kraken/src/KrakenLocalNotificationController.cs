/*
 * Schedules and cancels local push notifications from game state. On Awake it clears every
 * scheduled notification, then attaches one TimerListener per timer type. Each listener
 * re-schedules its type whenever its timers change. Map state responses drive construction and
 * exploration notifications. Competition progress drives event-ending notifications. When the app
 * pauses or quits, nudges, event start, shield and resource-cap notifications are scheduled. On
 * resume those are cancelled again. Every notification goes through Schedule, which applies the
 * per-type definition, chooses the plural or singular text and adds a delay.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Utilities;
using UnityEngine;
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Extension;
using JALMELIO.Utility;
using Random = UnityEngine.Random;

public class KrakenLocalNotificationController : SingletonBehaviour<KrakenLocalNotificationController>
{
    public string icon;
    public float[] nudgeIntervalsInDays;

    private NotificationStringContainer _notificationStrings;
    /// <summary>
    /// Loaded on first access from AssetStore and cached for later calls.
    /// </summary>
    private NotificationStringContainer notificationStrings
    {
        get
        {
            if (_notificationStrings == null)
            {
                _notificationStrings = AssetStore.Instance.GetNotificationStrings(this);
            }
            return _notificationStrings;
        }
    }

    [Header("Timing")]
    public int timerDelay = 3;

    
    void Awake()
    {
        // A second instance destroys its own GameObject and returns, so only the first instance
        // registers the listeners and hooks below.
        if (SingletonBehaviour<KrakenLocalNotificationController>._instance != null && SingletonBehaviour<KrakenLocalNotificationController>._instance != this)
        {
            Destroy(gameObject);
            return;
        }
        SingletonBehaviour<KrakenLocalNotificationController>.Instance = this;

        // Clearing everything at startup lets the listeners and hooks below rebuild the schedule
        // from current state.
        PushNotificationService.UnscheduleAll();
        PushNotificationService.ClearIconBadge();

        // timerController must be set before the listeners are built. Each TimerListener
        // constructor reads it immediately, and so does the Schedule call on Instance, which is
        // assigned just above.
        timerController = SingletonBehaviour<TimerTrackingController>.Instance;

        timerListeners = new TimerListener[]{
            new TimerListener(LocalNotificationType.ResearchComplete, TimerType.RESEARCH, delegate(AbstractTimerTracker abstractTracker) {
                ResearchTimerTracker tracker = (ResearchTimerTracker)abstractTracker;
                // The first argument is also tested for the plural in Schedule. Here it is the
                // research level.
                return new object[]{tracker.Model.level, tracker.Model.Requirement.name};
            }),
            new TimerListener(LocalNotificationType.TroopTrainingComplete, TimerType.TRAINING, delegate(AbstractTimerTracker abstractTracker) {
                TrainingTimerTracker tracker = (TrainingTimerTracker)abstractTracker;
                return new object[]{tracker.Model.amount, TechTreeStore.Instance.techTree.troops[tracker.Model.troopId].name};
            }),
            new TimerListener(LocalNotificationType.TroopHealingComplete, TimerType.HEALING, delegate(AbstractTimerTracker abstractTracker) {
                HealingTimerTracker tracker = (HealingTimerTracker)abstractTracker;
                string troopName = string.Empty;
                // troopId is nullable. Without a troop the name argument is an empty string.
                if (tracker.Model.troopId != null)
                {
                    troopName = TechTreeStore.Instance.techTree.troops[(int)tracker.Model.troopId].name;
                }
                return new object[]{tracker.Model.amount, troopName};
            }),
            new TimerListener(LocalNotificationType.CraftComplete, TimerType.CRAFTING, delegate(AbstractTimerTracker abstractTracker) {
                CraftingTimerTracker tracker = (CraftingTimerTracker)abstractTracker;
                return new object[]{tracker.Model.UserEquipment.level, tracker.Model.UserEquipment.ExperienceUnit.name};
            }),
            new TimerListener(LocalNotificationType.UnlockingComplete, TimerType.CHEST_UNLOCKING, delegate(AbstractTimerTracker abstractTracker) {
                ChestUnlockingTimerTracker tracker = (ChestUnlockingTimerTracker)abstractTracker;
                return new object[]{tracker.Model.RewardContainer.name};
            }),
            new TimerListener(LocalNotificationType.EnergyFull, TimerType.ENERGY, delegate(AbstractTimerTracker abstractTracker) {
                EnergyTimerTracker tracker = (EnergyTimerTracker)abstractTracker;
                return new object[]{tracker.Model.energyType};
            }),
        };
        
        KrakenApplication.Instance.remoteClient.AddResponseHook<MapState>("map_state", this, OnMapUpdate);
        
        CompetitionStore.Instance.competitionProgresses.Observe(OnCompetitionProgressUpdate);

        UnfoldingStore.Instance.userUnfoldings.ObserveKey(UnfoldingStep.PUSH_NOTIFICATION, OnUnfoldingUpdate);
        // Runs the handler once now with the current value. The 0 passed as old value is not read
        // by the handler.
        OnUnfoldingUpdate(0, UnfoldingStore.Instance.userUnfoldings[UnfoldingStep.PUSH_NOTIFICATION]);
    }

    private static TimerTrackingController timerController;
    private TimerListener[] timerListeners;
    /// <summary>
    /// Binds one notification type to one timer type. The constructor schedules immediately and
    /// then observes that timer collection, so each change re-runs OnTimersUpdate.
    /// </summary>
    struct TimerListener
    {
        public LocalNotificationType notificationType;
        public TimerType timerType;
        public ArgumentParser argumentParser;

        public delegate object[] ArgumentParser(AbstractTimerTracker abstractTracker);

        public TimerListener(LocalNotificationType notificationType, TimerType timerType, ArgumentParser argumentParser = null)
        {
            this.notificationType = notificationType;
            this.timerType = timerType;
            this.argumentParser = argumentParser;
            
            this.OnTimersUpdate();
            
            timerController.timers[timerType].Observe(OnTimersUpdate);
        }
        
        public void OnTimersUpdate()
        {
            // Cancels every notification of this type, then schedules one per tracker, with the
            // tracker's ID as the event id. Finished or removed timers therefore lose their
            // notification.
            PushNotificationService.UnscheduleAll(this.notificationType);
            foreach (AbstractTimerTracker tracker in timerController.timers[this.timerType].Values)
            {
                object[] arguments;
                if (this.argumentParser != null)
                {
                    arguments = this.argumentParser(tracker);
                }
                else
                {
                    arguments = new object[0];
                }
                SingletonBehaviour<KrakenLocalNotificationController>.Instance.Schedule(this.notificationType, tracker, tracker.ID, arguments);
            }
        }
    }

    void OnApplicationQuit()
    {
        ScheduleNudgeNotifications();
    }

    void OnApplicationPause(Boolean pauseStatus)
    {
        // Pausing schedules the notifications for the time away. Resuming cancels them along with
        // any shown notifications and the badge.
        if (pauseStatus == true)
        {
            ScheduleNudgeNotifications();
        }
        else
        {
            PushNotificationService.ClearIconBadge();
            PushNotificationService.ClearNotifications();

            PushNotificationService.UnscheduleAll(LocalNotificationType.Nudge);
            PushNotificationService.UnscheduleAll(LocalNotificationType.EventStarted);
            PushNotificationService.UnscheduleAll(LocalNotificationType.ShieldExpired);
            PushNotificationService.UnscheduleAll(LocalNotificationType.ShieldExpiring);
            PushNotificationService.UnscheduleAll(LocalNotificationType.ShieldExpiryWarning);

            // UnscheduleAll returns how many were cancelled, and that count is subtracted from the
            // stored count. It offsets the +1 made when each cap notification was scheduled, so
            // only notifications that actually fired stay counted toward the limit.
            PreferenceStore.Instance.UpdateLocalPushCountDelta(LocalNotificationType.OreCapReached, -PushNotificationService.UnscheduleAll(LocalNotificationType.OreCapReached));
            PreferenceStore.Instance.UpdateLocalPushCountDelta(LocalNotificationType.FoodCapReached, -PushNotificationService.UnscheduleAll(LocalNotificationType.FoodCapReached));
        }
    }

    public void Schedule(LocalNotificationType type, AbstractTimerTracker tracker, int eventId = 0, object[] arguments = null)
    {
        // Only timers that are running produce a notification. Finished, cleaned or unstarted
        // trackers are skipped.
        if (tracker.IsStarted() && tracker.State != TimerState.STATE_FINISHED && tracker.State != TimerState.STATE_CLEANED)
        {
            Schedule(type, tracker.GetTimeRemaining(), eventId, arguments);
        }
    }

    public void Schedule(LocalNotificationType type, Int32 seconds, Int32 eventId = 0, object[] arguments = null)
    {
        LocalNotificationDefinition definition = notificationStrings.GetLocalNotificationDefinition(type);

        // A disabled definition or a non-positive delay schedules nothing. Past completion times
        // are therefore dropped silently.
        if (definition.enabled && seconds > 0)
        {
            if (arguments == null)
            {
                arguments = new object[0];
            }

            String messagePattern;
            // The plural is used when the first argument is an integer other than 1 and a plural
            // text exists. For example, an amount of 5 picks plural and 1 picks singular. A
            // non-integer first argument always picks singular.
            if (arguments.Length > 0 && ConvertUtils.IsInteger(arguments[0]) && (Convert.ToInt64(arguments[0]) != 1) && !String.IsNullOrEmpty((String)definition.plural))
            {
                messagePattern = (String)definition.plural;
            }
            else
            {
                messagePattern = (String)definition.singular;
            }

            LocalNotificationOptions options = new LocalNotificationOptions(
                type,
                eventId,
                String.Format(messagePattern, arguments),
                seconds + timerDelay,
                "app_icon.png"
            );

            PushNotificationService.Schedule(options);
        }
    }

    private void ScheduleNudgeNotifications()
    {
        NudgeNotificationDefinition[] nudgeSet = notificationStrings.GetRandomSetOfNudgeDefinitions();

        // nudgeIntervalsInDays needs at least as many entries as the nudge set. The loop index
        // also serves as each nudge's event id.
        for (Int32 nudge = 0; nudge < nudgeSet.Length; nudge++)
        {
            LocalNotificationOptions options = new LocalNotificationOptions(
                LocalNotificationType.Nudge,
                nudge,
                (String)nudgeSet[nudge].text,
                (Int32)(nudgeIntervalsInDays[nudge] * 24 * 60 * 60),
                "app_icon.png"
            );

            if (!String.IsNullOrEmpty(nudgeSet[nudge].icon))
            {
                options.icon = nudgeSet[nudge].icon;
            }

            PushNotificationService.Schedule(options);
        }

        // One year is the starting bound, so an event more than a year away is never picked.
        TimeSpan smallestEventTimeToStart = new TimeSpan(365, 0, 0, 0);
        CompetitionInstance soonesetStartingEvent = null;
        foreach (CompetitionInstance competitionInstance in CompetitionStore.Instance.competitionInstances.Values)
        {
            // Keeps the not-yet-started competition with the smallest time to start. Only that one
            // gets an event-started notification.
            if (competitionInstance.started == false && competitionInstance.timeToStart() < smallestEventTimeToStart)
            {
                smallestEventTimeToStart = competitionInstance.timeToStart();
                soonesetStartingEvent = competitionInstance;
            }
        }
        if (soonesetStartingEvent != null)
        {
            String soonestStartingEventName = soonesetStartingEvent.competition.title;
            Int32 soonestStartingEventTimer = (Int32)soonesetStartingEvent.timeToStart().TotalSeconds;

            Schedule(
                LocalNotificationType.EventStarted,
                soonestStartingEventTimer,
                0,
                new object[] { soonestStartingEventName }
            );
        }

        foreach (UserCity city in RealmStore.Instance.userCities.Values)
        {
            // Each shield stage is scheduled only when its flag says the stage has not been
            // reached yet. All cities use event id 0.
            if (city.shieldExpired == false)
            {
                TimeSpan timeToShieldExpiry = city.timeToShieldExpiry();

                Schedule(
                    LocalNotificationType.ShieldExpired,
                    (Int32)timeToShieldExpiry.TotalSeconds
                );
            }

            if (city.shieldExpiringSoon == false)
            {
                TimeSpan timeToShieldExpiringSoon = city.timeToShieldExpiringSoon();
                Schedule(
                    LocalNotificationType.ShieldExpiring,
                    (Int32)timeToShieldExpiringSoon.TotalSeconds
                );
            }

            if (city.shieldExpiryWarning == false)
            {
                TimeSpan timeToShieldExpiryWarning = city.timeToShieldExpiryWarning();
                Schedule(
                    LocalNotificationType.ShieldExpiryWarning,
                    (Int32)timeToShieldExpiryWarning.TotalSeconds
                );
            }
        }

        foreach (ResourceType resourceType in Enum.GetValues(typeof(ResourceType)))
        {
            // Only FOOD and STONE have cap notifications. Every other resource type is skipped.
            LocalNotificationType localPushType = LocalNotificationType.Generic;
            if (resourceType == ResourceType.FOOD)
            {
                localPushType = LocalNotificationType.FoodCapReached;
            }
            else if (resourceType == ResourceType.STONE)
            {
                localPushType = LocalNotificationType.OreCapReached;
            }
            else
            {
                continue;
            }

            Int32 limit = 0;
            // A missing key leaves limit at 0, which means no limit. The key is the notification
            // type's integer value as a string.
            ConfigStore.Instance.localPushCountLimits.TryGetValue(((Int32)localPushType).ToString(), out limit);
            if (limit > 0 && PreferenceStore.Instance.GetLocalPushCount(localPushType) >= limit)
            {
                continue;
            }

            Resource resource = ResourceStore.Instance.displayedResources[(Int32)resourceType];

            if (resource.productionCap != null)
            {
                // productionCap is nullable, so only capped resources qualify. For example, a cap
                // of 1000, an amount of 400 and a rate of 2 give 300, which is rounded up and used
                // as seconds.
                float availableCapacity = (float)resource.productionCap - resource.amount;
                if (availableCapacity > 0 && resource.rate > 0)
                {
                    float timeToCap = availableCapacity / resource.rate;
                    Schedule(localPushType, Mathf.CeilToInt(timeToCap), 0, new object[] { UserStore.Instance.gameUser.username });
                    // Each scheduled cap notification raises the stored count by one. Reaching the
                    // configured limit stops later scheduling.
                    PreferenceStore.Instance.UpdateLocalPushCountDelta(localPushType, 1);
                }
            }
        }
    }

    private void OnMapUpdate(MapState mapState)
    {
        if (mapState != null)
        {
            ProcessLandUpdates(mapState.landUpdates);
        }
    }

    private void ProcessLandUpdates(Dictionary<int, LandUpdate> landUpdates)
    {
        // Construction and exploration notifications are fully rebuilt from each map state, with
        // the land id as the event id.
        PushNotificationService.UnscheduleAll(LocalNotificationType.ConstructionComplete);
        PushNotificationService.UnscheduleAll(LocalNotificationType.ExploreComplete);

        if (landUpdates != null)
        {
            foreach (int landId in landUpdates.Keys)
            {
                LandUpdate land = landUpdates[landId];
                if ((land != null) && (land.plot != null))
                {
                    #pragma warning disable 618
                    Construction construction = land.plot.construction;
                    #pragma warning restore 618

                    if (construction != null)
                    {
                        // Remaining seconds come from the server timestamp. A date already in the
                        // past gives 0 and is not scheduled.
                        Int32 secondsLeft = GetSecondsLeft(construction.completionDate);
                        String buildingName = TechTreeStore.Instance.techTree.buildings[construction.levelRegenUnitId].name;
                        Schedule(LocalNotificationType.ConstructionComplete, secondsLeft, landId, new object[] { construction.level, buildingName });
                    }

                    #pragma warning disable 618
                    Exploration exploration = land.plot.exploration;
                    #pragma warning restore 618
                    PushNotificationService.Unschedule(LocalNotificationType.ExploreComplete, landId);
                    if (exploration != null)
                    {
                        Int32 secondsLeft = GetSecondsLeft(exploration.completionDate);
                        Schedule(LocalNotificationType.ExploreComplete, secondsLeft, landId);
                    }
                }
            }
        }
    }

    private void OnCompetitionProgressUpdate()
    {
        // Event-ending notifications are rebuilt on every progress change. Progress whose
        // competition instance is unknown is skipped.
        PushNotificationService.UnscheduleAll(LocalNotificationType.EventEnding);

        foreach (UserCompetition userProgress in CompetitionStore.Instance.competitionProgresses.Values)
        {
            if (!CompetitionStore.Instance.competitionInstances.ContainsKey(userProgress.competitionInstanceId))
            {
                continue;
            }

            CompetitionInstance instance = CompetitionStore.Instance.competitionInstances[userProgress.competitionInstanceId];
            // Without rewards for the user's class, minScore stays at int.MaxValue, so the score
            // check below is never true.
            int minScore = int.MaxValue;
            if (instance.competition.rewards.ContainsKey(userProgress.classId))
            {
                foreach (CompetitionReward reward in instance.competition.rewards[userProgress.classId])
                {
                    minScore = Mathf.Min(minScore, reward.thresholdMin);
                }
            }

            // Only a score above the lowest reward threshold leads to a notification.
            if (userProgress.score > minScore)
            {
                // Fires ten minutes before the end. With ten minutes or less remaining the value
                // is not positive, so Schedule drops it.
                int endsInSecondsWithBuffer = (int)instance.timeToEnd().Subtract(new TimeSpan(0, 10, 0)).TotalSeconds;
                String eventName = instance.competition.title;
                Schedule(
                    LocalNotificationType.EventEnding,
                    endsInSecondsWithBuffer,
                    0,
                    new object[] { eventName }
                );
            }
        }
    }

    private void OnUnfoldingUpdate(int oldValue, int newValue)
    {
        // Ignores both values and renews the push registration every time the unfolding step
        // changes.
        PushNotificationService.UpdateRegistration(true, false);
    }

    private Int32 GetSecondsLeft(Int32 timestamp)
    {
        // Clamps to 0, so a past timestamp never gives a negative delay.
        return Mathf.Max((Int32)(timestamp - TimeSyncStore.Instance.CurrentServerTimestamp), 0);
    }
}
