/*
 * Loads the animator controller for a dragon's hero type and rank in the background and applies it
 * once loaded. When the device config turns unique display off, one shared asset is loaded
 * instead.
 */
using UnityEngine;
using JALMELIO;

public class RealmDragonAnimator : RealmCombatCharacterAnimator {
    /// <summary>
    /// Starting at -1 means the first SetupAnimator call never takes the skip path.
    /// </summary>
    private int displayedHeroType = -1;
    private int displayedHeroRank = -1;

    public RealmDragonAnimator() {}

    public void SetupAnimator(int heroType, int heroRank) {
        // Skips the reload when the same hero is already shown and the primary animator is ready.
        if (heroType == displayedHeroType && heroRank == displayedHeroRank && primaryAnimator.Ready) {
            return;
        }

        displayedHeroType = heroType;
        displayedHeroRank = heroRank;
        
        string animatorAssetName;

        DeviceConfig.AssetDisplayConfig realmDragonDisplay = Singleton<ConfigStore>.Instance.DeviceConfig.realmDragonDisplay;
        if (realmDragonDisplay == null || realmDragonDisplay.showUnique) {
            animatorAssetName = assetStore.GetAssetName(AssetChannel.RealmDragon, heroType, heroRank);
        } else {
            animatorAssetName = realmDragonDisplay.commonDisplayedAsset;
        }

        assetStore.GetAssetInBackground<RuntimeAnimatorController>(this, animatorAssetName, delegate(RuntimeAnimatorController animatorController) {
            // Applies the result only if no later call has switched to another hero during the
            // load, so stale loads are dropped.
            if (heroType == displayedHeroType && heroRank == displayedHeroRank) {
                SetupAnimator(animatorController);
            }
        });
    }
}
