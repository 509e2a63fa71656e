/*
 * Tracks the unlocking of a reward container. The container is the model, and the timer only
 * counts once an Unlocking is attached through UpdateUnlocking. Free and finish are both the
 * unlocking's completion date, and the speedup text names the container.
 */
using UnityEngine;
using UnityEngine.Events;


using DG.Tweening;

using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Extension;
using Kraken.Timer;

// Timer tracker for Chest Unlocking Timers
public class ChestUnlockingTimerTracker : AbstractTimerTracker {
    protected UserRewardContainer model;
    protected Unlocking unlocking;
    /// <summary>
    /// The timer cannot turn free, can be sped up, and has no tutorial trigger.
    /// </summary>
    public ChestUnlockingTimerTracker(int id, UserRewardContainer model) : base(id, TimerType.CHEST_UNLOCKING, false, true, false, false) {
        UpdateModel(model);
    }
    // Getters/Setters ----------------------------------------------------------------------

    public UserRewardContainer Model {
        get { return model; }
    }
    public Unlocking Unlocking {
        get { return unlocking; }
    }

    // AbstractTimerTracker Overrides ------------------------------------------------------
    public override bool UpdateModel(object model) {
        this.model = (UserRewardContainer)model;
        if(this.model != null) {
            RewardContainer container = Singleton<TechTreeStore>.Instance.techTree.rewardContainers.GetValueOrNull(this.model.rewardContainerId);
        }
        return base.UpdateModel(model);
    }

    public bool UpdateUnlocking(Unlocking unlocking) {
        // Compared by reference. A new Unlocking re-runs UpdateModel with the current container so
        // dates and state are recomputed, and the return value says whether it was replaced.
        if(this.unlocking != unlocking) {
            this.unlocking = unlocking;
            UpdateModel(model);
            return true;
        }
        return false;
    }
    public override object[] GetSpeedupFormatParameters() {
        if(model != null) {
            RewardContainer container = Singleton<TechTreeStore>.Instance.techTree.rewardContainers.GetValueOrNull(model.rewardContainerId);
            if(container != null) {
                return new object[] { container.name };
            }
        }
        return new object[] { new LocalizedString("Unknown") };
    }

    public override int GetDuration() {
        // Prefers the unlocking's span, then the container's configured unlockTime, then 1 when
        // neither is known.
        return unlocking != null ? (unlocking.completionDate - unlocking.startDate) : ((model != null) ? model.RewardContainer.unlockTime : 1);
    }

    public override bool IsStarted() {
        return unlocking != null;
    }

    public override bool CanBeHelped() {
        return false;
    }
    public override int FreeStateTime() {
        // The base reaches this through UpdateModel only once IsStarted holds, so unlocking is
        // set. Because canBeFree is false, the free-period observer that calls this
        // unconditionally is never registered.
        return unlocking.completionDate;
    }
    public override int FinishTime() {
        return unlocking.completionDate;
    }
}

namespace Kraken.Timer {
    public static class ChestUnlockingTimerExtension {
        static public int GetID(this Unlocking model) {
            return model.rewardContainerInstanceId;
        }
        static public int GetID(this UserRewardContainer model) {
            return model.instanceId;
        }

        static public AbstractTimerTracker CreateTracker(this UserRewardContainer model, int id) {
            return new ChestUnlockingTimerTracker(id, model);
        }
    }
}
