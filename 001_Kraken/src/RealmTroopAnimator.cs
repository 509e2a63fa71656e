/*
 * Loads the animator controller for a troop's id and level in the background and applies it once
 * loaded. When the device config turns unique display off, one shared asset is loaded instead.
 */
using UnityEngine;
using JALMELIO;

public class RealmTroopAnimator : RealmCombatCharacterAnimator {
    /// <summary>
    /// Starting at -1 means the first SetupAnimator call never takes the skip path.
    /// </summary>
    private int displayedTroopId = -1;
    private int displayedTroopLevel = -1;

    public RealmTroopAnimator() {}

    public void SetupAnimator(int troopId, int level) {
        // Skips the reload when the same troop is already shown and the primary animator is ready.
        if (troopId == displayedTroopId && level == displayedTroopLevel && primaryAnimator.Ready) {
            return;
        }

        displayedTroopId = troopId;
        displayedTroopLevel = level;
        
        string animatorAssetName;

        DeviceConfig.AssetDisplayConfig realmTroopDisplay = Singleton<ConfigStore>.Instance.DeviceConfig.realmTroopDisplay;
        if (realmTroopDisplay == null || realmTroopDisplay.showUnique) {
            animatorAssetName = assetStore.GetAssetName(AssetChannel.RealmTroop, troopId, level);
        } else {
            animatorAssetName = realmTroopDisplay.commonDisplayedAsset;
        }

        assetStore.GetAssetInBackground<RuntimeAnimatorController>(this, animatorAssetName, delegate(RuntimeAnimatorController animatorController) {
            // Applies the result only if no later call has switched to another troop during the
            // load, so stale loads are dropped.
            if (troopId == displayedTroopId && level == displayedTroopLevel) {
                SetupAnimator(animatorController);
            }
        });
    }
}
