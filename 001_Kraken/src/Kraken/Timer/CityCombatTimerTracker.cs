/*
 * Tracks a city combat from its start to its completion date. It counts as started whenever a
 * model is present and is one of the trackers that registers a tutorial trigger.
 */
using UnityEngine;


using JALMELIO;
using Kraken.Timer;

public class CityCombatTimerTracker : AbstractTimerTracker {

    private CityCombat model;

    /// <summary>
    /// No free stage, no speedup and no finished state.
    /// </summary>
    public CityCombatTimerTracker(int id, CityCombat model) : base(id, TimerType.CITY_COMBAT, false, false, false, true) {
        UpdateModel(model);
    }

    public CityCombat Model {
        get { return model; }
    }
    public override bool UpdateModel(object model) {
        this.model = (CityCombat)model;
        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters() {
        // The speedup text uses the land id formatted by LandStore, not data from the combat.
        return new object[] { new LocalizedString("Land"), LandStore.Instance.GetFormattedExplorationLandID() };
    }

    public override int GetDuration() {
        return model != null ? model.completionDate - model.startDate : 1;
    }

    public override bool IsStarted() {
        return model != null;
    }

    public override bool CanBeHelped() {
        return false;
    }

    public override int FreeStateTime() {
        // Free equals finish, so CheckState goes from RUNNING straight to FINISHED.
        return model.completionDate;
    }

    public override int FinishTime() {
        return model.completionDate;
    }
}

namespace Kraken.Timer {
    public static class CityCombatTimerExtension {
        static public AbstractTimerTracker CreateTracker(this CityCombat model, int id) {
            return new CityCombatTimerTracker(id, model);
        }
    }
}
