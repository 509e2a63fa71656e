/*
 * Tracks the crafting of an equipment piece up to its completion date, with a free stage before
 * the end and speedups allowed. On model updates it loads the equipment's icon asynchronously when
 * the equipment or its level has changed. The speedup text shows the equipment name and level.
 */
using UnityEngine;


using JALMELIO;
using Kraken.Timer;

public class CraftingTimerTracker : AbstractTimerTracker {

    protected Crafting model;
    /// <summary>
    /// Can turn free and be sped up; no finished state and no tutorial trigger.
    /// </summary>
    public CraftingTimerTracker(int id, Crafting model) : base(id, TimerType.CRAFTING, true, true, false, false) {
        UpdateModel(model);
    }

    public Crafting Model {
        get { return model; }
    }
    public override bool UpdateModel(object model) {
        Crafting craftingModel = (Crafting)model;
        if(craftingModel != null) {
            // Compares against the previous model, which is why this.model is only replaced
            // afterwards. An unchanged id and level keeps the current icon and skips reloading.
            if(this.model == null || (craftingModel.equipmentId != this.model.equipmentId || craftingModel.equipmentLevel != this.model.equipmentLevel)) {
                UserExperienceUnit unit;
                // The equipment may not be owned yet; an absent entry skips the
                // asset loading.
                if(EquipmentStore.Instance.userEquipment.TryGetValue(craftingModel.equipmentId, out unit) && unit != null) {
                    SpeedupIcon = assetStore.GetDefaultEquipmentIcon(this, unit.ExperienceUnit.GetValidSlot());
                    assetStore.ClearQueriedAssets(this);
                    assetStore.GetEquipmentAssetAsync(this, unit.ExperienceUnit, unit.ExperienceUnit.GetValidSlot(), OnIconUpdate, false);
                }
            }
        }
        this.model = craftingModel;
        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters() {
        if(model != null) {
            UserExperienceUnit userEquipment = EquipmentStore.Instance.userEquipment.GetValueOrNull(model.equipmentId);
            // Falls back to "Unknown" when the equipment is not in the user's collection, but
            // keeps the level.
            return new object[] { userEquipment != null ? userEquipment.ExperienceUnit.name : new LocalizedString("Unknown"), model.equipmentLevel };
        }
        return new object[] { new LocalizedString("Unknown"), "1" };
    }

    public override int GetDuration() {
        return model != null ? (model.completionDate - model.startDate) : 1;
    }
    public override bool IsStarted() {
        return model != null;
    }
    public override bool CanBeHelped() {
        return false;
    }
    public override int FreeStateTime() {
        // Same free-period rule as construction: completion minus the FREE_SPEEDUP_PERIOD
        // attribute, so a 120-second period makes the timer free 120 seconds before completion.
        return model.completionDate - (int)Singleton<AttributeStore>.Instance.Query(
            AttributeType.FREE_SPEEDUP_PERIOD, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
    }
    public override int FinishTime() {
        return model.completionDate;
    }
}

namespace Kraken.Timer {
    public static class CraftingTimerExtension {
        static public int GetID(this Crafting model) {
            return model.equipmentId;
        }

        static public AbstractTimerTracker CreateTracker(this Crafting model, int id) {
            return new CraftingTimerTracker(id, model);
        }
    }
}
