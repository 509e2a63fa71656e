/*
 * Base of every timer tracker. Subclasses supply duration, free and finish times from their model,
 * and the base turns them into a TimerState by comparing cached DateTimes with synced server time.
 * UpdateModel refreshes those cached times and calls CheckState, which picks a state and hands it
 * to SetState. A real change updates the tutorial trigger, notifies state observers, and starts or
 * stops listening to the global tick, and each tick notifies tick observers and re-checks the
 * state. Separately, speedup icons and prefabs load asynchronously, with callers' callbacks held
 * per caller until OnIconUpdate or OnPrefabUpdate delivers the asset.
 */
using System.Collections.Generic;
using System;

using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Extension;
using JALMELIO.Utility;

using UnityEngine;

// Interface for all timer trackers to implement.
public abstract class AbstractTimerTracker {
    protected TimerState state;
    protected TimerType timerType;
    /// <summary>
    /// True while OnTimerTick is registered with TimerTrackingController; CheckTickObservation uses
    /// it so that subscribing and unsubscribing each happen once.
    /// </summary>
    protected bool observingTicks;
    protected TimerTrackingController.ScheduledCallback stateTimer;
    protected int id;
    protected bool canBeFree;
    protected bool canBeSpedUp;
    protected bool hasFinishedState;
    protected TwoIntTutorialTrigger tutorialTrigger;
    TimerStringSet _stringSet;
    Sprite _speedupIcon;
    GameObject _speedupPrefab;
    /// <summary>
    /// Set once the asynchronous icon or prefab has arrived; after that, requests are answered at
    /// once instead of being queued.
    /// </summary>
    protected bool iconUpdated = false;
    protected bool prefabUpdated = false;

    // Subclass must implement these
    public abstract int GetDuration();
    public abstract bool IsStarted();
    public abstract bool CanBeHelped();
    public abstract int FreeStateTime();
    public abstract int FinishTime();

    // Storing of specific times in DateTime format to increase comparison speed
    protected readonly HashSet<TimerStateCallback> stateCallbacks = new HashSet<TimerStateCallback>();
    /// <summary>
    /// Both stay at MaxValue until UpdateModel runs on a started timer; until then GetTimeRemaining
    /// reports int.MaxValue.
    /// </summary>
    protected DateTime freeDateTime = DateTime.MaxValue;
    protected DateTime finishDateTime = DateTime.MaxValue;

    /// <summary>
    /// Callbacks waiting for the loaded asset are grouped by caller, so one caller can cancel all
    /// of its own at once.
    /// </summary>
    protected readonly Dictionary<object, HashSet<Action<Sprite>>> iconCallbacksByCaller = new Dictionary<object, HashSet<Action<Sprite>>>();
    protected readonly Dictionary<object, HashSet<Action<GameObject>>> prefabCallbacksByCaller = new Dictionary<object, HashSet<Action<GameObject>>>();

    /// <summary>
    /// Listeners for per-tick updates, separate from stateCallbacks, which hear only state changes.
    /// </summary>
    private SimpleObservable 							tickObservable 	= new SimpleObservable();
    
    protected AbstractTimerTracker(int id, TimerType timerType, bool canBeFree, bool canBeSpedUp, bool hasFinishedState, bool tutorialTracked = false) {
        ID = id;
        this.timerType = timerType;
        this.canBeFree = canBeFree;
        this.canBeSpedUp = canBeSpedUp;
        this.hasFinishedState = hasFinishedState;

        // Only trackers that can turn free follow the free-period attribute; Clean removes the
        // same observer under the same condition.
        if(canBeFree) {
            Singleton<AttributeStore>.Instance.attributes.ObserveKey(AttributeKey.FREE_SPEEDUP_PERIOD_ADDITION, OnFreePeriodChange);
        }

        // The trigger carries the timer type and id so tutorial steps can match this timer;
        // UpdateTutorial adds or removes it as the state changes.
        if(tutorialTracked) {
            tutorialTrigger = new TwoIntTutorialTrigger();
            tutorialTrigger.triggerType = TutorialTrigger.TriggerType.TIMER_TRIGGER;
            tutorialTrigger.intParameter1 = (int)timerType;
            tutorialTrigger.intParameter2 = id;
        }

        TimerStringContainer container = AssetStore.Instance.GetTimerStrings(this);
        this._stringSet = container.GetTimerStrings(timerType);

        // Starts with the type's default icon; subclasses may replace it and later deliver a
        // loaded icon through OnIconUpdate.
        SpeedupIcon = _stringSet.iconDefault;

        // This runs before subclass constructor bodies assign their model, so overrides of
        // IsStarted see no model here. Subclasses call UpdateModel afterwards to reach the real
        // state.
        CheckState();
    }

    /// <summary>
    /// The named form. A tracker that can notify has a free stage and tells the player when it
    /// turns free; a countdown timer has a finished state. Whether help can be requested is each
    /// tracker's CanBeHelped. Left out, a tracker can notify and be sped up, as research does.
    /// The nullable parameters keep positional calls on the constructor above.
    /// </summary>
    protected AbstractTimerTracker(int id, TimerType timerType, bool? canNotify = null, bool? canSpeedup = null, bool? isCountdownTimer = null, bool? canRequestHelp = null)
        : this(id, timerType, canNotify ?? true, canSpeedup ?? true, isCountdownTimer ?? false) {
    }

    // Private setters for pseudo protected
    public TimerState State {
        get { return state; }
        private set { }
    }
    public int ID {
        get { return id; }
        private set { id = value; }
    }
    /// <summary>
    /// The four speedup strings fill the type's format strings with GetSpeedupFormatParameters, so
    /// a subclass changes their content by overriding that method.
    /// </summary>
    public string SpeedupTitleNoIAP {
        get { return string.Format((string)this._stringSet.speedupTitleNoIAP, this.GetSpeedupFormatParameters()); }
        private set {}
    }
    public string SpeedupMessageNoIAP {
        get { return string.Format((string)this._stringSet.speedupMessageNoIAP, this.GetSpeedupFormatParameters()); }
        private set { }
    }
    public string SpeedupTitle {
        get { return string.Format((string)this._stringSet.speedupTitle, this.GetSpeedupFormatParameters()); }
        private set {}
    }
    public string SpeedupMessage {
        get { return string.Format((string)this._stringSet.speedupMessage, this.GetSpeedupFormatParameters()); }
        private set {}
    }
    public Sprite SpeedupIcon {
        get { return _speedupIcon; }
        protected set { _speedupIcon = value; }
    }
    public GameObject SpeedupPrefab {
        get { return _speedupPrefab; }
        protected set { _speedupPrefab = value; }
    }
    protected AssetStore assetStore { get { return AssetStore.Instance; }}

    // Utility function for subclasses to use for faster asynchronous queries.
    public void GetSpeedupIcon(object caller, Action<Sprite> callback) {
        // Once the real icon has loaded, the callback runs once and nothing is queued. Before
        // that, it runs right away with the current default icon if there is one, then is queued
        // to run again with the loaded icon.
        if(iconUpdated) {
            Logging.Log("{0}: GetSpeedupIcon for {1} immediately", Logging.GetLogPrefix(this), caller);
            callback.Invoke(SpeedupIcon);
        } else {
            if(SpeedupIcon != null) {
                callback.Invoke(SpeedupIcon);
            }
            Logging.Log("{0}: GetSpeedupIcon for {1} asynchronously", Logging.GetLogPrefix(this), caller);
            HashSet<Action<Sprite>> callbacks;
            // A caller's first request creates its set; the same delegate added twice is stored
            // once.
            if(!iconCallbacksByCaller.TryGetValue(caller, out callbacks)) {
                callbacks = new HashSet<Action<Sprite>>();
                iconCallbacksByCaller.Add(caller, callbacks);
            }
            callbacks.Add(callback);
        }
    }
    /// <summary>
    /// Same flow as GetSpeedupIcon, for the prefab.
    /// </summary>
    public void GetSpeedupPrefab(object caller, Action<GameObject> callback) {
        if(prefabUpdated) {
            Logging.Log("{0}: GetSpeedupPrefab for {1} immediately", Logging.GetLogPrefix(this), caller);
            callback.Invoke(SpeedupPrefab);
        } else {
            if(SpeedupPrefab != null) {
                callback.Invoke(SpeedupPrefab);
            }
            Logging.Log("{0}: GetSpeedupPrefab for {1} asynchronously", Logging.GetLogPrefix(this), caller);
            HashSet<Action<GameObject>> callbacks;
            if(!prefabCallbacksByCaller.TryGetValue(caller, out callbacks)) {
                callbacks = new HashSet<Action<GameObject>>();
                prefabCallbacksByCaller.Add(caller, callbacks);
            }
            callbacks.Add(callback);
        }
    }

    /// <summary>
    /// Drops every queued icon callback of this caller so none runs when the icon arrives; an
    /// unknown caller is ignored.
    /// </summary>
    public void CancelIconLoading(object caller) {
        HashSet<Action<Sprite>> callbacks;
        if(iconCallbacksByCaller.TryGetValue(caller, out callbacks)) {
            Logging.Log("{0}: Cancel Icon Loading for {1}", Logging.GetLogPrefix(this), caller);
            iconCallbacksByCaller.Remove(caller);
        }
    }
    public void CancelPrefabLoading(object caller) {
        HashSet<Action<GameObject>> callbacks;
        if(prefabCallbacksByCaller.TryGetValue(caller, out callbacks)) {
            Logging.Log("{0}: Cancel Prefab Loading for {1}", Logging.GetLogPrefix(this), caller);
            prefabCallbacksByCaller.Remove(caller);
        }
    }

    // Call back for asynchronous loading of assets by subclasses.
    public void OnIconUpdate(Sprite icon) {
        // Marks the icon as loaded, runs each queued callback once, then empties the queue, so
        // later requests are answered immediately.
        SpeedupIcon = icon;
        iconUpdated = true;

        foreach(var item in iconCallbacksByCaller) {
            var callbacks = item.Value;
            foreach(var callback in callbacks) {
                callback.Invoke(SpeedupIcon);
            }
        }
        iconCallbacksByCaller.Clear();
    }

    // Call back for asynchronous loading of assets by subclasses.
    public void OnPrefabUpdate(GameObject prefab) {
        SpeedupPrefab = prefab;
        prefabUpdated = true;

        foreach(var item in prefabCallbacksByCaller) {
            var callbacks = item.Value;
            foreach(var callback in callbacks) {
                callback.Invoke(SpeedupPrefab);
            }
        }
        prefabCallbacksByCaller.Clear();
    }

    // Utility functions for subclasses to overwrite.
    public virtual object[] GetSpeedupFormatParameters() { return new object[] { new LocalizedString("Timer"), new LocalizedString("In Progress"), string.Empty }; }
    public virtual TimerType GetTimerType() { return timerType; }
    public virtual bool CanBeFree() { return canBeFree; }
    public virtual bool CanBeSpedUp() { return canBeSpedUp; }
    public virtual bool HasFinishedState() { return hasFinishedState; }
    /// <summary>
    /// Returns the seconds until finishDateTime, never below zero. A finish 90.6 seconds ahead
    /// gives 90, a past finish gives 0, and the MaxValue default is clamped to int.MaxValue. The
    /// NaN branch only sends debug info.
    /// </summary>
    public virtual int GetTimeRemaining() {
        DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
        double timeRemaining = Math.Max((this.finishDateTime - now).TotalSeconds, 0);
        if(Double.IsNaN(timeRemaining)) {
            KrakenApplication.Instance.feedbackManager.SendDebugInfo("devUser - AbstractTimerTracker - GetTimeRemaining - timeRemaining is NaN - timeRemaining: " + timeRemaining +
                                                                     "     this.finishDateTime: " + this.finishDateTime + "     currentDateTime: " + now + "    (this.finishDateTime - currentDateTime).TotalSeconds: " + (this.finishDateTime - now).TotalSeconds);
        }
        return (int)Math.Min(timeRemaining, int.MaxValue);
    }
    public virtual bool CanUseSpeedupTokens() { return false; }
    public virtual bool IsDynamicSpeedupCost() { return true; }
    public virtual bool IsIndefinite() { return false; }
    /// <summary>
    /// An indefinite timer counts as ongoing even when unstarted; any other timer needs to be
    /// started and have time left.
    /// </summary>
    public virtual bool IsOngoing() {
        return (IsIndefinite() || (IsStarted() && GetTimeRemaining() > 0));
    }
    public virtual int GetSpeedupCost() { return Singleton<ConfigStore>.Instance.ConvertSecondsToPoints(GetTimeRemaining(),canBeFree); }
    /// <summary>
    /// Cached dates change only for a started timer; otherwise the previous dates stay. Returns
    /// whether CheckState changed the state.
    /// </summary>
    public virtual bool UpdateModel(object model) {
        if(IsStarted()) {
            freeDateTime = BaseUtility.TimestampToDateTime(FreeStateTime());
            finishDateTime = BaseUtility.TimestampToDateTime(FinishTime());
        }
        return CheckState();
    }
    public void OnFreePeriodChange(object oldValue, object newValue) {
        // Recomputed from FreeStateTime, so a changed free period moves the free moment for
        // subclasses that derive it from the attribute.
        freeDateTime = BaseUtility.TimestampToDateTime(FreeStateTime());
        CheckState();
    }

    /// <summary>
    /// Tick observers hear first, then the state is re-evaluated.
    /// </summary>
    public virtual void OnTimerTick() {
        NotifyTickObservers();
        CheckState();
    }

    public virtual void Clean() {
        assetStore.ClearQueriedAssets(this);
        SpeedupIcon = null;
        SpeedupPrefab = null;
        // Setting CLEANED before the observer sets are cleared lets state observers and tutorial
        // removal see the final state. It also stops tick observation with one last tick
        // notification.
        SetState(TimerState.STATE_CLEANED);
        ClearStateObservation();
        ClearTickObservation();
        if(canBeFree) {
            Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.FREE_SPEEDUP_PERIOD_ADDITION, OnFreePeriodChange);
        }
    }
    /// <summary>
    /// The order of checks decides ties. An unstarted timer never reaches the time checks, and
    /// finish is tested before free, so when free and finish fall on the same moment the timer goes
    /// straight to FINISHED.
    /// </summary>
    public virtual bool CheckState() {
        // Make sure we are started first.
        if(!IsStarted()) {
            return SetState(IsIndefinite() ? TimerState.STATE_INDEFINITE : TimerState.STATE_UNSTARTED);
        }

        DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;

        // Check finish time.
        int secondsFromFinish = (int)(this.finishDateTime - now).TotalSeconds;
        if(secondsFromFinish <= 0) {
            return SetState(TimerState.STATE_FINISHED);
        }

        // Check free time.
        int secondsFromFree = (int)(this.freeDateTime - now).TotalSeconds;
        // A free time at or before now yields FREE, since a reached finish was already handled
        // above.
        if(secondsFromFree <= 0) {
            return SetState(TimerState.STATE_FREE);
        }

        // Otherwise we are either helpable or not.
        return SetState(CanBeHelped() ? TimerState.STATE_HELPABLE : TimerState.STATE_RUNNING);
    }
    public void CheckStateCallback() {
        CheckState();
    }
    /// <summary>
    /// Only a real change has effects and returns true. The tutorial and state observers are
    /// updated before tick observation is adjusted.
    /// </summary>
    protected virtual bool SetState(TimerState state) {
        bool success = false;
        if(this.state != state) {
            this.state = state;
            UpdateTutorial();
            NotifyStateObservers(this.state);
            CheckTickObservation();
            success = true;
        }
        return success;
    }
    protected virtual void UpdateTutorial() {
        // Nothing to do for untracked timers or when no tutorial is running.
        if(tutorialTrigger == null || TutorialController.RunningInstance == null) {
            return;
        }

        // Active states keep the trigger registered, while unstarted and cleaned remove it; a
        // state not listed leaves it as is.
        switch(state) {
            case TimerState.STATE_HELPABLE:
            case TimerState.STATE_INDEFINITE:
            case TimerState.STATE_RUNNING:
            case TimerState.STATE_FREE:
            case TimerState.STATE_FINISHED:
                SingletonBehaviour<TutorialController>.Instance.AddTrigger(tutorialTrigger);
                break;

            case TimerState.STATE_UNSTARTED:
            case TimerState.STATE_CLEANED:
                SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(tutorialTrigger, true);
                break;
        }
    }
    protected virtual bool IsNotifyingTicksForState(TimerState timerState) {
        // True for every state except unstarted, finished and cleaned.
        return !(timerState == TimerState.STATE_UNSTARTED || timerState == TimerState.STATE_FINISHED || timerState == TimerState.STATE_CLEANED);
    }

    // Tick Observation Functions
    protected void CheckTickObservation() {
        // Indefinite, finished and cleaned timers do not follow the global tick; every other state
        // does, including UNSTARTED.
        if(state != TimerState.STATE_FINISHED && state != TimerState.STATE_CLEANED && state != TimerState.STATE_INDEFINITE) {
            if(!observingTicks) {
                TimerTrackingController.Instance.ObserveTicks(OnTimerTick);
                // Updates tick observers and re-checks the state at once instead of waiting for
                // the next tick.
                OnTimerTick();
                observingTicks = true;
            }
        } else {
            if(observingTicks) {
                // One last notification before unsubscribing, so displays show the final value.
                NotifyTickObservers();
                TimerTrackingController.Instance.RemoveTickObservation(OnTimerTick);
                observingTicks = false;
            }
        }
	}
    public virtual void ObserveTicks(ObserverCallback callback) {
        tickObservable.Observe(callback);
        // A new tick observer gets one call at once.
        callback();
    }

    public virtual void RemoveTickObservation(ObserverCallback callback) {
        tickObservable.RemoveObservation(callback);
    }

    public virtual void ClearTickObservation() {
        tickObservable.ClearObservation();
    }

    public virtual void NotifyTickObservers() {
        // Tick observers are notified only while at least one state callback is registered.
        if(stateCallbacks.Count > 0) {
            tickObservable.NotifyObserversSafe();
        }
    }

    // State Observation Functions
    public virtual void ObserveState(TimerStateCallback callback, bool immediate = true) {
		// Because this is a HashSet, registering the same delegate twice keeps one entry and gives
		// one call per change.
		stateCallbacks.Add(callback);

        if(immediate) {
		    callback(state);
        }
	}
	public virtual void RemoveStateObservation(TimerStateCallback callback) {
		stateCallbacks.Remove(callback);
	}
	public virtual void ClearStateObservation() {
		stateCallbacks.Clear();
	}
	public virtual void NotifyStateObservers(TimerState state) {
		if(stateCallbacks.Count > 0) {
			// The set is copied first so a callback can add or remove observers during
			// notification without disturbing the iteration.
			var callbacks = new TimerStateCallback[stateCallbacks.Count];
			stateCallbacks.CopyTo(callbacks, 0);

			foreach(var callback in callbacks) {
				callback.Invoke(state);
			}
		}
	}
}
