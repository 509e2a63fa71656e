/*
 * Tracks construction, upgrade or destruction of a building on the land whose id is the tracker
 * id. Each model update picks the building type and level, shows default art, and requests the
 * real sprite and prefab asynchronously; these arrive through OnIconUpdate and OnPrefabUpdate. The
 * timer can turn free near its end, can be sped up with tokens, and can be helped while no help
 * has been requested.
 */
using UnityEngine;
using UnityEngine.Events;


using JALMELIO;
using Kraken.Timer;

// Timer tracker for City Building Timers
public class ConstructionTimerTracker : AbstractTimerTracker {
    private Construction model;
    /// <summary>
    /// Can turn free, can be sped up, has no finished state, and registers a tutorial trigger.
    /// </summary>
    public ConstructionTimerTracker(int id, Construction model) : base(id, TimerType.CONSTRUCTION, true, true, false, true) {
        UpdateModel(model);
    }

    public Construction Model {
        get { return model; }
    }
    public override bool UpdateModel(object model) {
        this.model = (Construction)model;
        if(this.model != null) {
            int? levelRegenUnitId = null;
            int? level = null;
            // A positive level means the model carries the target level. Otherwise it is a
            // destruction, and the level comes from the building still on the land.
            if(this.model.level > 0) {
                // Construction or upgrade
                levelRegenUnitId = this.model.levelRegenUnitId;
                level = this.model.level;
            } else {
                Land land = LandStore.Instance.lands[ID];
                if (land != null && land.userBuilding != null) {
                    // Destruction
                    levelRegenUnitId = this.model.levelRegenUnitId;
                    level = land.userBuilding.level;
                }
            }

            if(levelRegenUnitId.HasValue && level.HasValue) {
                SpeedupIcon = assetStore.GetDefaultCityBuildingSprite(this);
                SpeedupPrefab = assetStore.GetDefaultCityBuildingPrefab(this);
                // Drops assets queried for this tracker by an earlier update before the new
                // requests go out.
                assetStore.ClearQueriedAssets(this);
                assetStore.GetCityBuildingSpriteAsync(this, levelRegenUnitId.Value, level.Value, OnIconUpdate, false);
                assetStore.GetCityBuildingPrefabAsync(this, levelRegenUnitId.Value, level.Value, OnPrefabUpdate, false);
            }
        }
        return base.UpdateModel(model);
    }

    public override object[] GetSpeedupFormatParameters() {
        if(model != null) {
            Building building = Singleton<TechTreeStore>.Instance.techTree.buildings.GetValueOrNull(model.levelRegenUnitId);
            string buildingName = building != null ? building.name : new LocalizedString("Unknown");
            // Level 3 gives the building name and "lv3"; a destruction puts the phrase before the
            // name instead.
            if(model.level > 0) {
                return new object[] { buildingName, string.Format(new LocalizedString("lv{0}"), model.level) };
            } else {
                return new object[] { new LocalizedString("destruction of"), buildingName };
            }
        }
        return new object[] { new LocalizedString("Working on"), new LocalizedString("Unknown"), "0" };
    }

    public override int GetDuration() {
        return model != null ? (model.completionDate - model.startDate) : 1;
    }
    public override bool IsStarted() {
        return model != null;
    }
    public override bool CanBeHelped() {
        // Helpable only while help has not yet been requested and TimerService allows a request.
        return !model.helpRequested && TimerService.CanRequestHelp();
    }
    public override int FreeStateTime() {
        // With completion at 10,000 and a 300-second free period, the free time is 9,700, so the
        // timer is FREE from 9,700 until 10,000.
        return model.completionDate - (int)Singleton<AttributeStore>.Instance.Query(
            AttributeType.FREE_SPEEDUP_PERIOD, 0, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null);
    }
    public override int FinishTime() {
        return model.completionDate;
    }
    public override bool CanUseSpeedupTokens() {
        return true;
    }
}

namespace Kraken.Timer {
    public static class ConstructionTimerExtension {
        static public AbstractTimerTracker CreateTracker(this Construction model, int id) {
            return new ConstructionTimerTracker(id, model);
        }
    }
}
