/*
 * Shows a small bubble over a city land plot that signals what can be done there, and routes taps
 * on it. Setup binds the bubble to a land id and observes that land in LandStore and the
 * highlight-land tutorial hooks. OnLandUpdate picks the icon, background and text from the land's
 * state, and OnTutorialUpdate records whether a tutorial restricts taps. OnEnable and OnDisable
 * add and drop the same two observations, and the subscribed flag keeps them from being registered
 * twice. Locked overrides the land state by keeping the root object hidden.
 */
using System.Collections.Generic;
using Kraken.AnimationExtentions;
using JALMELIO.Extension;
using System;
using UnityEngine;
using UnityEngine.UI;

public class LandContextBubble : MonoBehaviour
{

    [Header("Image Items")]
    public Image background;

    public Image image;

    public BoxCollider2D boxCollider;

    public TMPro.TextMeshProUGUI text;

    [Header("Background Images")]
    public Sprite normalBackground;

    public Sprite freeBackground;

    public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;

    private bool _locked = false;
    /// <summary>
    /// Unlocking reactivates the root and reruns Setup, so the bubble reflects land changes made
    /// while it was hidden. Setting true hides the bubble every time, even when it is already
    /// locked; setting false while already unlocked does nothing.
    /// </summary>
    public bool Locked
    {
        get{ return _locked; }
        set 
        { 
            var wasLocked = _locked;
            _locked = value;
            if (wasLocked && !value)
            {
                gameObject.SetActive(true);
                Setup(landId);
            }
            else if (value)
            {
                gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// -1 means no land is bound, and Setup hides the bubble for any id at or below -1.
    /// </summary>
    public int landId = -1;

    /// <summary>
    /// True while both observers are registered for the current landId; Setup, OnEnable and
    /// OnDisable check it so each pair is added and removed once.
    /// </summary>
    private bool subscribed = false;

    private bool heroSubscribed = false;

    /// <summary>
    /// Three states set by OnTutorialUpdate: null when no highlight-land hooks are active, false
    /// when one of them targets this land, and true when hooks exist but none targets it.
    /// </summary>
    private bool? tutorialLocked = null;

    private AssetStore assetStore
    {
        get { return AssetStore.Instance; }
    }

    /// <summary>
    /// After binding, both handlers are called directly with the current store values, so the
    /// bubble is drawn without waiting for a store change.
    /// </summary>
    public void Setup(int landId)
    {
        // remove lastObservation
        if (this.landId != landId && subscribed)
        {
            // Unsubscribes with the old id before it is overwritten below; the tutorial observer
            // is dropped too and re-added in the next block.
            Singleton<LandStore>.Instance.lands.RemoveObservationOnKey(this.landId, OnLandUpdate);
            SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnTutorialUpdate);
            subscribed = false;
        }

        if (landId <= -1)
        {
            gameObject.SetActive(false);
            return;
        }

        // adding observation
        if (!subscribed)
        {
            // The flag is set before SetActive further down, so the OnEnable that activation
            // triggers does not register a second pair of observers.
            subscribed = true;
            Singleton<LandStore>.Instance.lands.ObserveKey(landId, OnLandUpdate);
            SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnTutorialUpdate);
        }

        this.landId = landId;

        // OnLandUpdate can still hide the bubble again right after this, for example for a land
        // under exploration.
        gameObject.SetActive(!Locked);

        // May be null when the store has no entry, and OnLandUpdate then shows the clear-corpse
        // icon.
        var land = Singleton<LandStore>.Instance.lands.GetValueOrNull(landId);

        OnLandUpdate(null, land);

        var activeHooksByType = SingletonBehaviour<TutorialController>.Instance.activeHooksByType;

        var highlightLandHooks = activeHooksByType.GetValueOrNull(TutorialHook.HookType.HIGHLIGHT_LAND);

        OnTutorialUpdate(null, highlightLandHooks);
    }

    /// <summary>
    /// Runs at the start of every OnLandUpdate and on disable, so each redraw starts with no image.
    /// </summary>
    public void Clean()
    {
        assetStore.ClearQueriedAssets(this);
        image.sprite = null;
    }

    /// <summary>
    /// Restores the observations that OnDisable dropped, but only when a land is bound.
    /// </summary>
    private void OnEnable()
    {
        if (!subscribed && landId >= 0)
        {
            Singleton<LandStore>.Instance.lands.ObserveKey(landId, OnLandUpdate);
            SingletonBehaviour<TutorialController>.Instance.activeHooksByType.ObserveKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnTutorialUpdate);
            subscribed = true;
        }
    }

    private void OnDisable()
    {
        if (subscribed)
        {
            Singleton<LandStore>.Instance.lands.RemoveObservationOnKey(landId, OnLandUpdate);
            SingletonBehaviour<TutorialController>.Instance.activeHooksByType.RemoveObservationOnKey(TutorialHook.HookType.HIGHLIGHT_LAND, OnTutorialUpdate);
            subscribed = false;
        }

        Clean();
    }

    /// <summary>
    /// Checks the land in this order: missing, under exploration, empty plot (construction, PvE,
    /// drops, otherwise build), then owned building. For buildings, the root, image and text are
    /// first reset to hidden, and ShowBubble turns on only the parts that ended up with content.
    /// </summary>
    public void OnLandUpdate(Land oldLand, Land newLand)
    {
        Clean();
        if (newLand == null)
        {
            image.gameObject.SetActive(true);
            text.gameObject.SetActive(false);
            image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.clearCorpse;
            background.sprite = normalBackground;
        }
        else if (newLand.exploration != null)
        {
            image.gameObject.SetActive(false);
            image.sprite = null;
            text.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }
        else if (newLand.userBuilding == null)
        {
            // A plot under construction with no building yet hides the bubble and returns early,
            // skipping the image activation below.
            if (newLand.construction != null)
            {
                image.sprite = null;
                text.gameObject.SetActive(false);
                gameObject.SetActive(false);
                return;
            }

            image.gameObject.SetActive(true);

            if (newLand.landPve != null)
            {
                image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.attack;
                background.sprite = normalBackground;
                text.gameObject.SetActive(false);
            }
            else if (newLand.drops != null && newLand.drops.Count > 0)
            {
                // Only the first drop is shown: its icon is loaded asynchronously with this bubble
                // as the owner, and the text shows its amount with a plus sign on the free
                // background.
                var reward = newLand.drops[0];
                assetStore.GetRewardIconAssetAsync(this, reward.rewardType, reward.rewardId, SizeVarientSprite.Size.SMALL, (Sprite sprite) =>
                {
                    image.sprite = sprite;
                });
                text.gameObject.SetActive(true);
                background.sprite = freeBackground;
                var reward1 = newLand.drops[0];

                text.text = String.Format(new LocalizedString("+{0}"), KrakenUtility.FormatDecimal(reward1.amount));
            }
            else
            {
                image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.build;
                background.sprite = normalBackground;
                text.gameObject.SetActive(false);
            }
        }
        else if (newLand.userBuilding != null)
        {
            // The tech-tree entry is looked up by levelRegenUnitId, and its type selects the icon
            // below.
            var building = Singleton<TechTreeStore>.Instance.techTree.buildings[newLand.userBuilding.levelRegenUnitId];
            gameObject.SetActive(false);
            image.gameObject.SetActive(false);
            text.gameObject.SetActive(false);
            image.sprite = null;
            background.sprite = normalBackground;
            text.text = string.Empty;
            
            // A level-0 building shows the build icon whatever its type.
            if (newLand.userBuilding.level == 0)
            {
                image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.build;
                ShowBubble();
            }
            else
            {
                switch (building.type)
                {
                    case (int)Building.BuildingType.TOWNHALL:
                        // The quest icon shows when quest info has never been updated or the clan
                        // and city badge counts sum above zero; for example, 0 + 2 = 2 shows it,
                        // and otherwise the bubble stays hidden.
                        if (Singleton<DurationQuestStore>.Instance.QuestInfo.lastUpdated == null || Singleton<DurationQuestStore>.Instance.ClanQuestBadgeCount + Singleton<DurationQuestStore>.Instance.CityQuestBadgeCount > 0)
                        {
                            image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.quest;
                            ShowBubble();
                        }
                        break;
                    case (int)Building.BuildingType.HERO:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.dragon;
                        ShowBubble();
                        break;
                    case (int)Building.BuildingType.RESEARCH:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.research;
                        ShowBubble();
                        break;
                    // No sprite or text is set here, so ShowBubble finds nothing visible and the
                    // bubble stays hidden.
                    case (int)Building.BuildingType.RESOURCE:
                        ShowBubble();
                        break;
                    case (int)Building.BuildingType.TRAIN:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.train;
                        ShowBubble();
                        break;
                    case (int)Building.BuildingType.HEAL:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.heal;
                        if (TroopService.EnergyHealingAvailable())
                        {
                            background.sprite = freeBackground;
                        }
                        ShowBubble();
                        break;
                    case (int)Building.BuildingType.CLAN:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.chest;
                        if (Singleton<ClanRewardStore>.Instance.ClanRewardBadgeCount > 0)
                        {
                            ShowBubble();
                        }
                        break;
                    case (int)Building.BuildingType.ALLY:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.allyReduced;
                        ShowBubble();
                        break;
                    case (int)Building.BuildingType.DEFENCE:
                        image.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.activity.defend;
                        ShowBubble();
                        break;
                }
            }
        }
    }

    #region Tutorial

    /// <summary>
    /// Any hook in the set marks the bubble as locked, and the loop stops as soon as an
    /// IntTutorialHook names this land. For example, hooks targeting land 3 give false for landId 3
    /// and true for landId 5; a null or empty set leaves the value null.
    /// </summary>
    public void OnTutorialUpdate(HashSet<TutorialHook> oldHooks, HashSet<TutorialHook> newHooks)
    {
        tutorialLocked = null;

        if (newHooks != null)
        {
            IntTutorialHook hook = null;

            foreach (TutorialHook tutorialHook in newHooks)
            {
                tutorialLocked = true;

                hook = tutorialHook as IntTutorialHook;

                if (hook != null && hook.intParameter == landId)
                {
                    tutorialLocked = false;
                    break;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Returns whether the tap was handled. Building shortcuts open only when no tutorial hook is
    /// active and the land has a building above level 0. A tutorial that highlights this land, or a
    /// land without such a building, passes the tap to CityLayoutController instead, and a tutorial
    /// highlighting another land rejects it.
    /// </summary>
    public bool OnBubbleClicked()
    {
        // check if goes to building
        Land land;
        if (!tutorialLocked.HasValue && Singleton<LandStore>.Instance.lands.TryGetValue(landId, out land) && land != null && land.userBuilding != null && land.userBuilding.level > 0)
        {
            background.transform.AnimateTap();

            var building = Singleton<TechTreeStore>.Instance.techTree.buildings[land.userBuilding.levelRegenUnitId];
            switch (building.type)
            {
                case (int)Building.BuildingType.TOWNHALL:
                    QuestService.TimerQuestLink();
                    break;
                case (int)Building.BuildingType.HERO:
                    HeroService.HeroDialogLink();
                    break;
                case (int)Building.BuildingType.RESEARCH:
                    ResearchService.ResearchLink();
                    break;
                // Resource buildings have no shortcut, but the tap is still reported as handled.
                case (int)Building.BuildingType.RESOURCE:
                    break;
                case (int)Building.BuildingType.TRAIN:
                    TroopService.TrainingLink();
                    break;
                case (int)Building.BuildingType.HEAL:
                    TroopService.HealingLink();
                    break;
                case (int)Building.BuildingType.CLAN:
                    ClanRewardService.ClanChestLink();
                    break;
                case (int)Building.BuildingType.ALLY:
                    AllyService.AllyLink();
                    break;
                case (int)Building.BuildingType.DEFENCE:
                    CityManager.DefenceLink();
                    break;
            }
            return true;
        }
        else if (!tutorialLocked.HasValue || tutorialLocked.Value == false)
        {
            background.transform.AnimateTap();
            SingletonBehaviour<CityLayoutController>.Instance.OnLandClicked(landId, false);
            return true;
        }

        return false;
    }



    void ShowBubble()
    {
        // The root object is activated only when at least one child ends up visible, and never
        // while the bubble is locked.
        if (image.sprite != null)
        {
            image.gameObject.SetActive(true);
        }

        if (!string.IsNullOrEmpty(text.text))
        {
            text.gameObject.SetActive(true);
        }

        if (!Locked && (image.gameObject.activeSelf || text.gameObject.activeSelf))
        {
            gameObject.SetActive(true);
        }
    }
}
