/*
 * Troop actor that resolves its asset name from the tech tree, loads itself asynchronously from
 * the troop asset channel, and plays combat and training animations. Each combat outcome callback
 * runs once: it is invoked and then cleared.
 */
using System;
using UnityEngine;
using HutongGames.PlayMaker;

public class CityTroopController : Actor {
    const string FIGHTING_ANIMATION_TRIGGER = "fighting";
    const string LOSS_ANIMATION_TRIGGER = "loss";
    const string WIN_ANIMATION_TRIGGER = "win";
    const string TRAINING_ANIMATION_TRIGGER = "training";

    public System.Action onCombatSuccess;
    public System.Action onCombatFailure;

    public void CallCombatSuccessCB()
    {
         // Invoked and then cleared, so a repeated call does nothing until a new callback is
         // assigned.
         callAction(onCombatSuccess);
         onCombatSuccess = null;
    }
    public void CallCombatFailureCB()
    {
        callAction(onCombatFailure);
        onCombatFailure = null;
    }

    private static void callAction(System.Action callback)
    {
        if (callback != null)
            callback();
    }

    public static string GetDisplayedAsset(int troopId) {
        Troop troop          = null;
        TroopStats troopStat = null;
        string displayedAsset      = "TroopGoblin";
        // Falls back to TroopGoblin when the troop or its stats entry keyed 1 is missing; if the
        // entry is found, its asset name is returned as it is, even when empty.
        if (Singleton<TechTreeStore>.Instance.techTree.troops.TryGetValue(troopId, out troop) && troop.stats.TryGetValue(1, out troopStat)) {
            displayedAsset = troopStat.displayedAsset;
        }
        return displayedAsset;
    }

    public static void ConstuctFromBundleAsync(int troopId, System.Action<CityTroopController> callback) {
        string displayedAsset = GetDisplayedAsset(troopId);

        // An empty name is reported to the callback as null, synchronously, and nothing is loaded.
        if (string.IsNullOrEmpty(displayedAsset)) {
            callback(null);
        }   
        else {
            ConstructFromBundleAsync<CityTroopController>(AssetChannel.Troop, displayedAsset, callback);
        }
    }

    public static void ConstuctFromBundleAsync(int troopId, string prefix, System.Action<CityTroopController> callback) {
        string displayedAsset = GetDisplayedAsset(troopId);

        if (string.IsNullOrEmpty(displayedAsset)) {
            callback(null);
        }   
        else {
            // The extra text is appended after an underscore, so TroopGoblin with x loads
            // TroopGoblin_x; a null or empty value loads the plain name.
            var postfixIndex = string.IsNullOrEmpty(prefix) ? displayedAsset : string.Format("{0}_{1}", displayedAsset, prefix);
            ConstructFromBundleAsync<CityTroopController>(AssetChannel.Troop, postfixIndex, callback);
        }
    }

    public void SetupMaterialForUICamera(Vector3 projectionTarget, Color ambientLight) {
        var renderers = GetComponentsInChildren<Renderer>();
        foreach (var each in renderers) {
            // Each renderer's whole materials array is passed, so every material on it gets the UI
            // camera projection.
            SingletonBehaviour<UIProjectionCameraController>.Instance.SetupProjectionMatrixForMaterials(each.materials, projectionTarget, ambientLight);
        }
    }

    public void TriggerCombatAnimation() {
        this.SetAnimationTrigger(FIGHTING_ANIMATION_TRIGGER);
    }

    public void TriggerVictoryAnimation() {
        this.SetAnimationTrigger(WIN_ANIMATION_TRIGGER, 0.3f);
    }

    public void TriggerDefeatAnimation() {
        // Victory passes a fixed 0.3 as the second argument, while defeat draws a fresh value
        // between 0 and 0.25 on each call.
        this.SetAnimationTrigger(LOSS_ANIMATION_TRIGGER, UnityEngine.Random.Range(0f, 0.25f));
    }

    public void SetTrainingAnimationState(bool state) {
        // Training is an animator bool that stays set until cleared, not a one-shot trigger.
        this.animator.SetBool(TRAINING_ANIMATION_TRIGGER, state);
    }
}
