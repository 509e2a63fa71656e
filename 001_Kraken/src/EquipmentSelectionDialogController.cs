/*
 * Lists the owned equipment for the slot passed to Setup in a grid, tracks one selected unit, and
 * moves the context panel and tray through comparison, upgrade and dispel modes. OnShow subscribes
 * to equipment and craft changes and rebuilds immediately. Each rebuild recomputes the visible
 * list, restores the selection by user unit id and refreshes the grid. Selecting an item opens the
 * tray in comparison mode. The upgrade and dispel attempts switch to a highlighted prompt and
 * store the action the yes button runs, with the tray reverting when the service call continues.
 */
using JALMELIO;
using JALMELIO.Observation;
using JALMELIO.UI;
using JALMELIO.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls a dialog to browse player equipment, and equip it or upgrade it
/// </summary>
public class EquipmentSelectionDialogController : KrakenDialogController, ICollectionViewDataSource
{
    [HeaderAttribute("Grid View")]
    public CollectionView itemGridView;
    /// <summary>
    /// Pool key used both to request grid cells and to answer GetReuseIdentifier; every cell shares
    /// it.
    /// </summary>
    public string reuseIdentifier;

    [HeaderAttribute("Static Child Objects")]
    public Text headerText;
    public DialogTrayStateController trayController;
    public EquipmentContextPanel contextPanel;
    public ExtendedScrollRect scrollRect;

    [HeaderAttribute("Darken Child Objects")]
    public GameObject darkenItems;
    public GameObject darkenHeader;

    /// <summary>
    /// Owned units shown in the grid, in display order. Grid indices, selectedIndex and the cell
    /// data all index into this list.
    /// </summary>
    private readonly List<UserExperienceUnit> visibleUnits = new List<UserExperienceUnit>();

    private ExperienceUnitType experienceUnitType;
    private ExperienceUnitSlot experienceUnitSlot;
    private UserExperienceUnit selectedUnit;
    private UserExperienceUnit equippedUnit;
    /// <summary>
    /// Index into visibleUnits of the selected unit, or -1 when nothing is selected.
    /// </summary>
    private int selectedIndex = -1;
    /// <summary>
    /// Decides whether the selected cell is detached under darkenItems. While it is true,
    /// OnItemSelected ignores taps.
    /// </summary>
    private bool selectionHighlighted = false;

    /// <summary>
    /// Action run by the yes button. It is assigned by OnDispelAttempt or OnUpgradeAttempt and
    /// stays null until one of them runs.
    /// </summary>
    private Action onYesPressed;
    private string logPrefix;

    protected override void Awake()
    {
        base.Awake();
        // The grid pulls its item count and cells from this controller through the data source
        // interface.
        this.itemGridView.SetDataSource(this);
        this.logPrefix = Logging.GetLogPrefix(this);
    }

    /// <summary>
    /// Expects args[0] to be the ExperienceUnitType and args[1] the ExperienceUnitSlot. Passing
    /// null to UpdateUnitSelection hides the tray if a unit is still selected from an earlier use.
    /// </summary>
    public override void Setup(params object[] args)
    {
        this.experienceUnitType = (ExperienceUnitType)args[0];
        this.experienceUnitSlot = (ExperienceUnitSlot)args[1];
        this.contextPanel.Setup(this.experienceUnitType, this.experienceUnitSlot);

        this.headerText.text = SingletonBehaviour<StringContainerController>.Instance.itemStringContainer.GetSlotString(this.experienceUnitSlot);

        UpdateUnitSelection(null);

        this.selectedIndex = -1;
        this.selectionHighlighted = false;

        this.darkenItems.SetActive(false);
        this.darkenHeader.SetActive(false);
    }

    public override void OnShow()
    {
        base.OnShow();
        // Both stores trigger the same rebuild, and the direct call fills the grid without waiting
        // for a change.
        Singleton<EquipmentStore>.Instance.userEquipment.Observe(OnUserEquipmentUpdate);
        Singleton<EquipmentStore>.Instance.crafts.Observe(OnUserEquipmentUpdate);
        OnUserEquipmentUpdate();
    }

    public override void OnHide()
    {
        // Mirrors the two subscriptions made in OnShow.
        Singleton<EquipmentStore>.Instance.userEquipment.RemoveObservation(OnUserEquipmentUpdate);
        Singleton<EquipmentStore>.Instance.crafts.RemoveObservation(OnUserEquipmentUpdate);
        this.visibleUnits.Clear();
        this.itemGridView.Clean();
        base.OnHide();
    }

    public void OnUserEquipmentUpdate()
    {
        // The previous selection is remembered by user unit id, because its index can change once
        // the rebuild re-sorts the list.
        int prevSelectedId = selectedUnit != null ? selectedUnit.id : -1;
        this.selectedIndex = -1;

        UserExperienceUnit upgradedUnit = null;

        // gather all visible units based on the filter state and current equipment data
        this.visibleUnits.Clear();
        // Only definitions the user owns appear; a definition with no user unit is skipped. A unit
        // above level 1 that is still marked new counts as just upgraded, and if several match,
        // the last one iterated wins.
        foreach (ExperienceUnit experience in Singleton<TechTreeStore>.Instance.EquipmentForSlot(this.experienceUnitType, this.experienceUnitSlot))
        {
            UserExperienceUnit userUnit;
            if (Singleton<EquipmentStore>.Instance.unitMappedUserEquipment.TryGetValue(experience.id, out userUnit))
            {
                this.visibleUnits.Add(userUnit);

                if (userUnit.level > 1 && Singleton<EquipmentStore>.Instance.newEquipment.ContainsKey(userUnit.experienceUnitId))
                {
                    upgradedUnit = userUnit;
                }
            }
        }

        // sort it
        this.visibleUnits.Sort((UserExperienceUnit u1, UserExperienceUnit u2) =>
        {
            // Orders by sortType and then by definition id. Example: two units sharing sortType 2
            // with ids 7 and 5 appear as 5, then 7.
            int retVal = u1.ExperienceUnit.sortType.CompareTo(u2.ExperienceUnit.sortType);

            if (retVal == 0)
            {
                retVal = u1.ExperienceUnit.id.CompareTo(u2.ExperienceUnit.id);
            }

            return retVal;
        });

        // store the equipped unit to the side
        this.equippedUnit = Singleton<EquipmentStore>.Instance.GetEquippedEquipment(this.experienceUnitSlot);

        // update selection if needed
        for (int i = 0; i < this.visibleUnits.Count; ++i)
        {
            if (this.visibleUnits[i].id == prevSelectedId)
            {
                UpdateUnitSelection(this.visibleUnits[i]);
                this.selectedIndex = i;
            }
        }

        // If the previously selected unit is gone, the selection is cleared and the tray hidden.
        if (this.selectedIndex < 0)
        {
            UpdateUnitSelection(null);
        }

        this.itemGridView.OnDataSetChanged();

        if (this.selectedIndex >= 0)
        {
            // Runs after OnDataSetChanged, so the rebuilt cell at selectedIndex is the one moved.
            // It goes under darkenItems only while the selection is highlighted.
            this.itemGridView.DetachItem(this.selectedIndex, this.selectionHighlighted ? this.darkenItems.transform : null);
        }

        this.scrollRect.UpdateScrollability();

        // we show a new it here for updarding an equipment while the equipment screen is open
        if (upgradedUnit != null)
        {
            // we manually discover equipment here, because the business does not know the context of the unit, it is not displayed yet
            // since the reveal dialog will shows up before this overlay here is gone
            Singleton<EquipmentStore>.Instance.DiscoverEquipment(upgradedUnit);
            KrakenScreenController.Instance.ShowDialog<EquipmentRevealDialogController>(upgradedUnit, upgradedUnit.level);
        }
    }

    private IEnumerator DelayedShowNewItem(UserExperienceUnit upgradedUnit)
    {
        yield return new WaitForEndOfFrame();

        KrakenScreenController.Instance.ShowDialog<EquipmentRevealDialogController>(upgradedUnit, upgradedUnit.level);
    }

    #region CollectionViewDataSource Interface
    public int GetItemCount()
    {
        return this.visibleUnits.Count;
    }

    public string GetReuseIdentifier(int index)
    {
        return this.reuseIdentifier;
    }

    /// <summary>
    /// Fetches a cell by pool key and fills it with the unit at that index, marked selected when
    /// the index matches selectedIndex. If the pooled object has no EquipmentSelectionItem, the
    /// error is logged and null is returned.
    /// </summary>
    public BasePoolableObject GetItemAt(int index)
    {
        EquipmentSelectionItem item = this.itemGridView.GetItemInstance(index, this.reuseIdentifier).GetComponent<EquipmentSelectionItem>();

        if (item != null)
        {
            item.Setup(this.visibleUnits[index], this.selectedIndex == index, this.experienceUnitSlot);
        }
        else
        {
            Logging.LogError("EquipementSelectionDialogController: Gridview returned null item for reuseIdentifier {0}", this.reuseIdentifier);
        }

        return item;
    }
    #endregion

    /// <summary>
    /// A tap on a new, valid index selects it, discovers it, scrolls to it and moves the selected
    /// look from the old cell to the new one. Any other tap clears the selection: with
    /// selectedIndex 3, tapping 3 again deselects. The previous cell is null-checked because no
    /// cell may exist for the old index, including -1.
    /// </summary>
    public void OnItemSelected(int unitIndex)
    {
        // if current unit selection is not highlighted
        if (!selectionHighlighted)
        {
            if (unitIndex != this.selectedIndex && unitIndex >= 0)
            {
                int prevSelectedIndex = this.selectedIndex;
                this.selectedIndex = unitIndex;
                UpdateUnitSelection(this.visibleUnits[unitIndex]);

                Singleton<EquipmentStore>.Instance.DiscoverEquipment(this.selectedUnit);

                this.scrollRect.ScrollTo(this.itemGridView.GetItemRect(unitIndex));

                EquipmentSelectionItem prevSelectedItem = this.itemGridView.GetItemAt(prevSelectedIndex) as EquipmentSelectionItem;

                if (prevSelectedItem != null)
                {
                    prevSelectedItem.RefreshDisplay(false);
                }

                EquipmentSelectionItem selectedItem = this.itemGridView.GetItemAt(unitIndex) as EquipmentSelectionItem;
                selectedItem.RefreshDisplay(true);
            }
            else
            {
                int prevSelectedIndex = this.selectedIndex;
                this.selectedIndex = -1;
                UpdateUnitSelection(null);

                EquipmentSelectionItem prevSelectedItem = this.itemGridView.GetItemAt(prevSelectedIndex) as EquipmentSelectionItem;

                if (prevSelectedItem != null)
                {
                    prevSelectedItem.RefreshDisplay(false);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no selection. Activating defers the detach by one frame through
    /// the coroutine. Deactivating stops pending coroutines and calls DetachItem with no target
    /// transform.
    /// </summary>
    public void HighlightSelection(bool active)
    {
        if (this.selectedIndex != -1)
        {
            if (active)
            {
                StartCoroutine(HighlightNormalCoroutine(this.selectedIndex));
            }
            else
            {
                StopAllCoroutines();
                this.itemGridView.DetachItem(this.selectedIndex, null);
            }
        }
    }

    private IEnumerator HighlightNormalCoroutine(int highlightIndex)
    {
        // we need to wait until the next frame, otherwise some item that gets reused will clamp this reattachment with its own highlightning update call
        yield return new WaitForEndOfFrame();
        this.itemGridView.DetachItem(this.selectedIndex, this.darkenItems.transform);
    }

    /// <summary>
    /// Clearing the selection hides the tray, but only if something was selected, and populates
    /// HIDDEN. A different equipment definition opens the tray in comparison mode. The same
    /// definition repopulates in place with the current variant. Inside the delegates, selectedUnit
    /// is the parameter rather than the field, which is overwritten at the end.
    /// </summary>
    public void UpdateUnitSelection(UserExperienceUnit selectedUnit)
    {
        if (selectedUnit == null)
        {
            if (this.selectedUnit != null)
            {
                this.trayController.BeginTransition(DialogTrayStateController.State.HIDDEN, delegate ()
                {
                    this.contextPanel.Populate(EquipmentContextPanel.Variant.HIDDEN, this.equippedUnit, selectedUnit);
                    HighlightSelection(false);
                    this.scrollRect.UpdateScrollability();
                });
            }
        }
        else if (this.selectedUnit == null || this.selectedUnit.experienceUnitId != selectedUnit.experienceUnitId)
        {
            this.trayController.BeginTransition(DialogTrayStateController.State.VISIBLE, delegate ()
            {
                this.contextPanel.Populate(EquipmentContextPanel.Variant.STATS_COMPARISON, this.equippedUnit, selectedUnit);
                HighlightSelection(false);
                this.scrollRect.UpdateScrollability();
            });
        }
        else
        {
            this.contextPanel.Populate(this.contextPanel.CurrentVarient, this.equippedUnit, selectedUnit);
        }

        this.selectedUnit = selectedUnit;
    }

    public void OnCloseButtonPress()
    {
        // Hides all dialogs, unlike the back button, which calls HideDialog.
        KrakenScreenController.Instance.HideDialogs();
    }

    public void OnBackButtonPress()
    {
        KrakenScreenController.Instance.HideDialog();
    }

    public void OnYesButtonPress()
    {
        if (this.onYesPressed != null)
        {
            this.onYesPressed();
        }
    }

    public void OnNoButtonPress()
    {
        // Returns from a prompt to comparison mode. Here selectedUnit refers to the field.
        this.trayController.BeginTransition(DialogTrayStateController.State.VISIBLE, delegate ()
        {
            this.contextPanel.Populate(EquipmentContextPanel.Variant.STATS_COMPARISON, this.equippedUnit, selectedUnit);
            HighlightSelection(false);
            this.scrollRect.UpdateScrollability();
        });
    }

    #region UI Actions
    public void OnDispelAttempt()
    {
        // make dispel and exit happen on yes
        this.onYesPressed = () =>
        {
            // RevertTransition is passed for both continuation parameters, so the tray leaves the
            // prompt through either path.
            PerformDispelAction(this.trayController.RevertTransition);
        };

        // update context panel and highlight current selection
        this.trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT, delegate ()
        {
            this.contextPanel.Populate(EquipmentContextPanel.Variant.DISPEL_PROMPT, this.equippedUnit, this.selectedUnit);
            HighlightSelection(true);
            this.scrollRect.UpdateScrollability();
        });
    }

    public void PerformDispelAction(AbstractPointsService.OperationContinueCallback callback = null)
    {
        if (this.selectedUnit != null)
        {
            EquipmentService.EquipmentDispel(this.gameObject, this.selectedUnit.id, this.experienceUnitType, this.experienceUnitSlot, callback, callback);
        }
    }

    public void OnUpgradeAttempt()
    {
        // make upgrade and exit happen on yes
        this.onYesPressed = () =>
        {
            // Passes RevertTransition as the continuation for the upgrade, just as the dispel
            // prompt does.
            PerformUpgradeAction(this.trayController.RevertTransition);
        };

        // update context panel and highlight current selection
        this.trayController.BeginTransition(DialogTrayStateController.State.HIGHLIGHT, delegate ()
        {
            this.contextPanel.Populate(EquipmentContextPanel.Variant.UPGRADE_PROMPT, this.equippedUnit, this.selectedUnit);
            HighlightSelection(true);
            this.scrollRect.UpdateScrollability();
        });
    }

    public void PerformUpgradeAction(AbstractPointsService.OperationContinueCallback callback = null)
    {
        if (this.selectedUnit != null)
        {
            // Starts a craft to level + 1. If the unit cannot level up, the callback runs directly
            // so the tray still reverts.
            if (this.selectedUnit.CanLevelUp())
            {
                EquipmentService.CraftingStart(this.gameObject, this.selectedUnit.id, this.selectedUnit.level + 1, callback, callback);
            }
            else if (callback != null)
            {
                callback();
            }
        }
    }

    public void OnEquipAttempt()
    {
        if (this.selectedUnit != null)
        {
            // Equip and unequip send the selected user unit id together with the dialog's type and
            // slot.
            EquipmentService.EquipmentEquip(this.gameObject, this.selectedUnit.id, this.experienceUnitType, this.experienceUnitSlot);
        }
    }

    public void OnUnequipAttempt()
    {
        if (this.selectedUnit != null)
        {
            EquipmentService.EquipmentUnequip(this.gameObject, this.selectedUnit.id, this.experienceUnitType, this.experienceUnitSlot);
        }
    }

    #endregion
}
