/*
 * Shows the detail panel for one piece of equipment in one of three modes chosen by Populate: a
 * stats comparison against the equipped item, an upgrade confirmation with next-level costs, or a
 * dispel confirmation with the resources it returns. Setup stores the slot that the display
 * widgets need and must run before Populate. Each Populate call sets the header, the display
 * widgets, the attribute or reward display, and which button-bar buttons are active. Any other
 * variant, HIDDEN included, falls to Clean, which releases the widgets and unbinds the timer
 * drivers.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.Utility;
using System;
using UnityEngine;
using UnityEngine.UI;

public class EquipmentContextPanel : MonoBehaviour
{
    [HeaderAttribute("Header Views")]
    public Text nameText;
    public Image rarityIcon;
    public Text equippedState;

    [SpaceAttribute]
    public EquipmentDisplayWidget currentDisplay;
    public EquipmentDisplayWidget targetDisplay;

    [SpaceAttribute]
    public Button minimizeButton;

    [HeaderAttribute("Header Formatting")]
    public string upgradeHeaderFormat;
    public string upgradingHeaderFormat;
    public string dispelHeaderFormat;

    [HeaderAttribute("Attribute Display")]
    public EquipmentAttributeDisplay attributeDisplay;
    public SimpleResourceDisplay dispelRewardDisplay;

    [HeaderAttribute("Button Bar Items")]
    public GameObject craftingContainer;
    public ProgressBarTimerDriver craftingProgressBar;
    public ImageTimerDriver craftingTimerIcon;

    [SpaceAttribute]
    public GameObject timeCostContainer;
    public Text timeCostText;
    public ButtonCostDriver upgradeCostDriver;

    [SpaceAttribute]
    public GameObject conversionWarningContainer;
    public Text conversionText;
    /// <summary>
    /// Format string whose only argument is either a ResourceType value or the literal "Jewels",
    /// naming the first resource the dispel yields.
    /// </summary>
    public string conversionStringFormat;

    [HeaderAttribute("Button Bar Buttons")]
    public ButtonStyleController dispelButton;
    public ButtonStyleController equipButton;
    public ButtonStyleController unequipButton;
    public ButtonStyleController upgradeButton;

    [SpaceAttribute]
    public ButtonStyleTimerDriver speedupButtonDriver;

    [SpaceAttribute]
    public ButtonStyleController yesButton;
    public ButtonStyleController noButton;
    public ButtonStyleController upgradeConfirmButton;

    protected ExperienceUnitType equipmentType;
    protected ExperienceUnitSlot equipmentSlot;
    /// <summary>
    /// Last variant passed to Populate. The dialog reads it back through CurrentVarient so it can
    /// repopulate without changing mode.
    /// </summary>
    protected EquipmentContextPanel.Variant _varient;

    public EquipmentContextPanel.Variant CurrentVarient
    {
        get
        {
            return this._varient;
        }
        private set
        {
            this._varient = value;
        }
    }

    /// <summary>
    /// Stores the type and slot. The slot is passed to every display widget Setup in Populate, so
    /// this must be called first.
    /// </summary>
    public void Setup(ExperienceUnitType equipmentType, ExperienceUnitSlot equipmentSlot)
    {
        this.equipmentType = equipmentType;
        this.equipmentSlot = equipmentSlot;
    }

    /// <summary>
    /// Rebuilds the panel for the given variant. currentEquipment is the equipped unit and may be
    /// null; targetEquipment is the unit being inspected. A branch leaves any view it does not
    /// touch in its previous state, so each branch toggles the containers and buttons it relies on.
    /// </summary>
    public void Populate(EquipmentContextPanel.Variant variant, UserExperienceUnit currentEquipment, UserExperienceUnit targetEquipment)
    {
        this.CurrentVarient = variant;

        switch (CurrentVarient)
        {
            case EquipmentContextPanel.Variant.STATS_COMPARISON:
                {
                    // A null target is logged, and the panel is left unchanged.
                    if (targetEquipment == null)
                    {
                        Logging.LogError("EquipmentContextPanel: Attempting to display null target equipment in stats comparison variant.");
                        return;
                    }

                    // Minimize is enabled only in comparison mode; both prompt modes disable it.
                    this.minimizeButton.interactable = true;

                    this.nameText.text = targetEquipment.ExperienceUnit.name;
                    this.rarityIcon.sprite = null;
                    // Equipped means the same user unit id, not merely the same equipment
                    // definition.
                    this.equippedState.text = currentEquipment != null && currentEquipment.id == targetEquipment.id ?
                        "Equipped" : "Not Equipped";
                    this.equippedState.color = SingletonBehaviour<AssetContainerController>.Instance.equipmentAsset.GetRarityColor(
                        targetEquipment.ExperienceUnit.rarity, false);

                    this.attributeDisplay.gameObject.SetActive(true);
                    // With nothing equipped, the comparison baseline is a null unit at level 0.
                    this.attributeDisplay.DisplayAttributes(
                        currentEquipment != null ? currentEquipment.ExperienceUnit : null,
                        (currentEquipment != null ? currentEquipment.level : 0),
                        targetEquipment.ExperienceUnit,
                        targetEquipment.level);

                    this.dispelRewardDisplay.gameObject.SetActive(false);

                    // The current-item widget appears only when a different item is equipped.
                    // Otherwise only the target is shown, and the current widget is cleaned.
                    if (currentEquipment == null || currentEquipment.id == targetEquipment.id)
                    {
                        this.currentDisplay.gameObject.SetActive(false);
                        this.currentDisplay.Clean();
                        this.targetDisplay.Setup(targetEquipment, this.equipmentSlot, null);
                    }
                    else
                    {
                        this.currentDisplay.gameObject.SetActive(true);
                        this.currentDisplay.Setup(currentEquipment, this.equipmentSlot, null);
                        this.targetDisplay.Setup(targetEquipment, this.equipmentSlot, null);
                    }

                    this.timeCostContainer.gameObject.SetActive(false);
                    this.conversionWarningContainer.gameObject.SetActive(false);

                    this.yesButton.gameObject.SetActive(false);
                    this.noButton.gameObject.SetActive(false);
                    this.upgradeConfirmButton.gameObject.SetActive(false);

                    AbstractTimerTracker tracker = null;
                    // Crafting UI appears when crafts is non-empty, the CRAFTING timer table holds
                    // a tracker keyed by this user unit's id, and that tracker has not completed.
                    // In that case speedup, the progress bar and the timer icon are bound to the
                    // tracker, and upgrade and dispel are hidden.
                    if (Singleton<EquipmentStore>.Instance.crafts.Count > 0 &&
                       SingletonBehaviour<TimerTrackingController>.Instance.timers[TimerType.CRAFTING].TryGetValue(targetEquipment.id, out tracker) &&
                       tracker.State != TimerState.COMPLETE)
                    {
                        this.speedupButtonDriver.gameObject.SetActive(true);
                        // All three callback slots request a speedup on the same tracker. The cast
                        // relies on the tracker having come from the CRAFTING table.
                        this.speedupButtonDriver.Setup(tracker, null, null, new ObserverCallback(() =>
                        {
                            EquipmentService.CraftingSpeedup(this.gameObject, (CraftingTimerTracker)tracker);
                        }), new ObserverCallback(() =>
                        {
                            EquipmentService.CraftingSpeedup(this.gameObject, (CraftingTimerTracker)tracker);
                        }), new ObserverCallback(() =>
                        {
                            EquipmentService.CraftingSpeedup(this.gameObject, (CraftingTimerTracker)tracker);
                        }), null, false);

                        // Overwrites the plain name set earlier in this branch, so it must stay
                        // after that assignment.
                        this.nameText.text = String.Format(this.upgradingHeaderFormat, targetEquipment.ExperienceUnit.name);
                        this.craftingContainer.gameObject.SetActive(true);
                        this.craftingProgressBar.Setup(tracker);
                        this.craftingTimerIcon.Setup(tracker);

                        this.upgradeButton.gameObject.SetActive(false);
                        this.dispelButton.gameObject.SetActive(false);
                    }
                    else
                    {
                        // The drivers receive null trackers and callbacks, as in Clean, before
                        // being hidden.
                        this.speedupButtonDriver.Setup(null, null, null, null, null, null, null, false);
                        this.speedupButtonDriver.gameObject.SetActive(false);

                        this.craftingProgressBar.Setup(null);
                        this.craftingTimerIcon.Setup(null);
                        this.craftingContainer.gameObject.SetActive(false);

                        // stuff for upgrade
                        this.upgradeButton.gameObject.SetActive(true);
                        // Upgrade stays visible but is disabled when CanLevelUp fails. Dispel is
                        // hidden outright when CanDispel fails.
                        this.upgradeButton.interactable = targetEquipment.CanLevelUp();

                        this.dispelButton.gameObject.SetActive(targetEquipment.CanDispel());
                    }

                    // Exactly one of equip and unequip is shown, depending on whether the target
                    // is the equipped unit.
                    if (currentEquipment != null && currentEquipment.id == targetEquipment.id)
                    {
                        this.unequipButton.gameObject.SetActive(true);
                        this.equipButton.gameObject.SetActive(false);
                    }
                    else
                    {
                        this.equipButton.gameObject.SetActive(true);
                        this.unequipButton.gameObject.SetActive(false);
                    }

                    break;
                }
            case EquipmentContextPanel.Variant.UPGRADE_PROMPT:
                {
                    this.minimizeButton.interactable = false;

                    this.nameText.text = String.Format(upgradeHeaderFormat, targetEquipment.ExperienceUnit.name);
                    this.rarityIcon.sprite = null;
                    this.equippedState.text = (currentEquipment != null && currentEquipment.id == targetEquipment.id) ?
                        "Equipped" : "Not Equipped";
                    this.equippedState.color = SingletonBehaviour<AssetContainerController>.Instance.equipmentAsset.GetRarityColor(
                        targetEquipment.ExperienceUnit.rarity, false);

                    this.currentDisplay.gameObject.SetActive(false);
                    this.currentDisplay.Clean();
                    this.targetDisplay.Setup(targetEquipment, this.equipmentSlot, null);

                    // Costs come from the next entry in the level curve, so the curve must hold an
                    // entry at level + 1. For a level 3 unit, that entry is levels[4].
                    ExperienceUnitLevel nextLevel = targetEquipment.ExperienceUnit.LevelCurve.levels[targetEquipment.level + 1];
                    // The time cost row is switched on only here. costTime is in seconds and is
                    // shown abbreviated.
                    if (nextLevel.costTime.HasValue)
                    {
                        this.timeCostContainer.gameObject.SetActive(true);
                        this.timeCostText.text = KrakenUtility.FormatAbbreviatedTimeSpan(TimeSpan.FromSeconds(nextLevel.costTime.Value));
                    }

                    // Missing costs are passed as 0. The five amounts map to res1 through res4 and
                    // then points, in that order.
                    this.upgradeCostDriver.Setup(nextLevel.costRes1.HasValue ? nextLevel.costRes1.Value : 0,
                        nextLevel.costRes2.HasValue ? nextLevel.costRes2.Value : 0,
                        nextLevel.costRes3.HasValue ? nextLevel.costRes3.Value : 0,
                        nextLevel.costRes4.HasValue ? nextLevel.costRes4.Value : 0,
                        nextLevel.costPoints.HasValue ? nextLevel.costPoints.Value : 0,
                        "Yes", null);

                    this.craftingContainer.gameObject.SetActive(false);
                    this.conversionWarningContainer.gameObject.SetActive(false);

                    this.attributeDisplay.gameObject.SetActive(true);
                    // The same unit appears on both sides, at its current level and the next, so
                    // the display shows what the upgrade changes.
                    this.attributeDisplay.DisplayAttributes(targetEquipment.ExperienceUnit, targetEquipment.level,
                        targetEquipment.ExperienceUnit, targetEquipment.level + 1);
                    this.dispelRewardDisplay.gameObject.SetActive(false);

                    this.upgradeButton.gameObject.SetActive(false);
                    this.dispelButton.gameObject.SetActive(false);
                    this.speedupButtonDriver.gameObject.SetActive(false);
                    this.equipButton.gameObject.SetActive(false);
                    this.unequipButton.gameObject.SetActive(false);

                    this.noButton.gameObject.SetActive(true);

                    this.yesButton.gameObject.SetActive(false);
                    // Upgrade uses its own confirm button instead of yes; the no button is shared
                    // with the dispel prompt.
                    this.upgradeConfirmButton.gameObject.SetActive(true);

                    break;
                }
            case EquipmentContextPanel.Variant.DISPEL_PROMPT:
                {
                    this.minimizeButton.interactable = false;

                    // Dispel reads the curve entry at the unit's current level, while the upgrade
                    // prompt reads the next one.
                    ExperienceUnitLevel currentLevel = targetEquipment.ExperienceUnit.LevelCurve.levels[targetEquipment.level];

                    this.nameText.text = String.Format(dispelHeaderFormat, targetEquipment.ExperienceUnit.name);
                    this.rarityIcon.sprite = null;
                    this.equippedState.text = (currentEquipment != null && currentEquipment.id == targetEquipment.id) ?
                        "Equipped" : "Not Equipped";
                    this.equippedState.color = SingletonBehaviour<AssetContainerController>.Instance.equipmentAsset.GetRarityColor(
                        targetEquipment.ExperienceUnit.rarity, false);

                    this.timeCostContainer.gameObject.SetActive(false);
                    this.craftingContainer.gameObject.SetActive(false);
                    this.conversionWarningContainer.gameObject.SetActive(true);

                    // Total experience is the level's experienceValue plus the unit's own
                    // experience. Example: experienceValue 100 and experience 20 give 120, and a
                    // valueRes1 of 3 then yields 360 of res1. Any resource with no per-unit value
                    // yields 0.
                    int fullDispel = currentLevel.experienceValue + targetEquipment.experience;
                    int dispelRes1 = targetEquipment.ExperienceUnit.valueRes1.HasValue ? fullDispel * targetEquipment.ExperienceUnit.valueRes1.Value : 0;
                    int dispelRes2 = targetEquipment.ExperienceUnit.valueRes2.HasValue ? fullDispel * targetEquipment.ExperienceUnit.valueRes2.Value : 0;
                    int dispelRes3 = targetEquipment.ExperienceUnit.valueRes3.HasValue ? fullDispel * targetEquipment.ExperienceUnit.valueRes3.Value : 0;
                    int dispelRes4 = targetEquipment.ExperienceUnit.valueRes4.HasValue ? fullDispel * targetEquipment.ExperienceUnit.valueRes4.Value : 0;
                    int dispelPoints = targetEquipment.ExperienceUnit.valuePoints.HasValue ? fullDispel * targetEquipment.ExperienceUnit.valuePoints.Value : 0;

                    // Only the first positive resource is named, checked in the order GOLD, FOOD,
                    // STONE, EVENT. When none of these is positive, the text falls back to
                    // "Jewels".
                    if (dispelRes1 > 0)
                    {
                        this.conversionText.text = String.Format(this.conversionStringFormat, ResourceType.GOLD);
                    }
                    else if (dispelRes2 > 0)
                    {
                        this.conversionText.text = String.Format(this.conversionStringFormat, ResourceType.FOOD);
                    }
                    else if (dispelRes3 > 0)
                    {
                        this.conversionText.text = String.Format(this.conversionStringFormat, ResourceType.STONE);
                    }
                    else if (dispelRes4 > 0)
                    {
                        this.conversionText.text = String.Format(this.conversionStringFormat, ResourceType.EVENT);
                    }
                    else
                    {
                        this.conversionText.text = String.Format(this.conversionStringFormat, "Jewels");
                    }
                    // In this mode the reward display replaces the attribute display.
                    this.attributeDisplay.Clean();
                    this.attributeDisplay.gameObject.SetActive(false);
                    this.dispelRewardDisplay.gameObject.SetActive(true);
                    this.dispelRewardDisplay.Setup(dispelRes1, dispelRes2, dispelRes3, dispelRes4, dispelPoints);


                    this.upgradeButton.gameObject.SetActive(false);
                    this.dispelButton.gameObject.SetActive(false);
                    this.speedupButtonDriver.gameObject.SetActive(false);
                    this.equipButton.gameObject.SetActive(false);
                    this.unequipButton.gameObject.SetActive(false);

                    this.noButton.gameObject.SetActive(true);

                    // Dispel is confirmed through the generic yes button, which the dialog routes
                    // to the action it has stored.
                    this.yesButton.gameObject.SetActive(true);
                    this.upgradeConfirmButton.gameObject.SetActive(false);

                    break;
                }
            default:
                {
                    // HIDDEN has no case of its own, so it and any other value end up here.
                    this.Clean();
                    break;
                }
        }
    }

    /// <summary>
    /// Releases the three display widgets and hands null trackers and callbacks to the timer-driven
    /// views. Button and container visibility are left as they are.
    /// </summary>
    public void Clean()
    {
        this.attributeDisplay.Clean();
        this.currentDisplay.Clean();
        this.targetDisplay.Clean();

        this.speedupButtonDriver.Setup(null, null, null, null, null, null, null, false);
        this.craftingProgressBar.Setup(null);
        this.craftingTimerIcon.Setup(null);
    }

    /// <summary>
    /// Each value is a distinct bit, but Populate matches only single values, so a combined value
    /// falls through to Clean.
    /// </summary>
    [Flags]
    public enum Variant
    {
        HIDDEN = 1,
        STATS_COMPARISON = 2,
        UPGRADE_PROMPT = 4,
        DISPEL_PROMPT = 8
    }
}
