/*
 * Static entry points that UI controllers call to equip, unequip, dispel and craft equipment, and
 * to speed up crafting. Each action starts the controller's activity indicator and passes the work
 * to EquipmentManager or PointsManager, with callbacks built from the requesting controller. For
 * the EQUIPMENT type, equip, unequip and dispel show an alert with the item's icon instead of
 * calling the manager. Crafting first checks the item and the level, then confirms the resource
 * costs. When a craft is already running, it goes through the speedup store so the new craft
 * starts after the running one is finished.
 */
using UnityEngine;

using System;

public class EquipmentService : AbstractPointsService
{
    public static void EquipmentEquip(GameObject requestingController, int equipmentId, ExperienceUnitType equipmentType, ExperienceUnitSlot slot)
    {
        // Only types other than EQUIPMENT reach the manager; the EQUIPMENT case goes to the alert
        // below.
        if (equipmentType != ExperienceUnitType.EQUIPMENT)
        {
            ActivityIndicatorController.StartActivityIndicator(requestingController, true);
            int? dragonExperienceUnitId = (equipmentType == ExperienceUnitType.EQUIPMENT) ? (int?)0 : null;
            EquipmentManager.EquipEquipment(equipmentId, equipmentType, slot,
                dragonExperienceUnitId,
                KrakenUtility.GetDefaultSuccessCallback(requestingController),
                KrakenUtility.GetDefaultFailureCallback(requestingController),
                true);
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModalAsync(
                "Cannot Equip",
                "Equipment can only be changed when your Dragon is in your city.",
                (caller, OnIconUpdate) =>
                {
                    // The modal supplies the caller and an icon-update callback, and the icon is
                    // loaded for this item's experience unit in the requested slot.
                    assetStore.GetEquipmentAssetAsync(
                        caller,
                        Singleton<EquipmentStore>.Instance.userEquipment[equipmentId].ExperienceUnit,
                        slot,
                        OnIconUpdate);
                });
        }
    }

    public static void EquipmentUnequip(GameObject requestingController, int equipmentId, ExperienceUnitType equipmentType, ExperienceUnitSlot slot)
    {
        // Same gate as EquipmentEquip: EQUIPMENT gets the alert, every other type is cleared from
        // the slot.
        if (equipmentType != ExperienceUnitType.EQUIPMENT)
        {
            ActivityIndicatorController.StartActivityIndicator(requestingController, true);
            int? dragonExperienceUnitId = (equipmentType == ExperienceUnitType.EQUIPMENT) ? (int?)0 : null;
            EquipmentManager.ClearEquipment(
                equipmentType,
                slot,
                dragonExperienceUnitId,
                KrakenUtility.GetDefaultSuccessCallback(requestingController),
                KrakenUtility.GetDefaultFailureCallback(requestingController),
                true);
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModalAsync(
                "Cannot Unequip",
                "Equipment can only be changed when your Dragon is in your city.",
                (caller, OnIconUpdate) =>
                {
                    assetStore.GetEquipmentAssetAsync(
                        caller,
                        Singleton<EquipmentStore>.Instance.userEquipment[equipmentId].ExperienceUnit,
                        slot,
                        OnIconUpdate);
                });
        }
    }

    /// <summary>
    /// Opens the spire dialog with no hero, then the selection dialog filtered by the item's type
    /// and the slot it fits, in that order.
    /// </summary>
    public static void EquipmentLink(int userExperienceUnitId)
    {
        UserExperienceUnit model = Singleton<EquipmentStore>.Instance.userEquipment[userExperienceUnitId];
        ExperienceUnitSlot validSlot = model.ExperienceUnit.GetValidSlot();
        KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>((UserHero)null);
        KrakenScreenController.Instance.ShowDialog<EquipmentSelectionDialogController>(model.ExperienceUnit.type, validSlot);
    }

    public static void EquipmentDispel(GameObject requestingController, int equipmentId, ExperienceUnitType equipmentType, ExperienceUnitSlot slot, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null)
    {
        if (equipmentType != ExperienceUnitType.EQUIPMENT)
        {
            ActivityIndicatorController.StartActivityIndicator(requestingController, true);
            // Unlike equip and unequip, dispel wraps the caller's own callbacks, so a caller can
            // chain work after the server replies.
            EquipmentManager.DispelEquipment(
                equipmentId,
                OperationSuccessRemoteCallback(requestingController, successCallback),
                OperationFailureRemoteCallback(requestingController, failureCallback),
                true);
        }
        else
        {
            // The alert's final callback runs failureCallback, so a caller waiting on the dispel
            // is told it did not happen.
            KrakenScreenController.Instance.ShowAlertModalAsync(
                "Cannot Dispel",
                "Equipment can only be dispelled when your Dragon is in your city.",
                (caller, OnIconUpdate) =>
                {
                    assetStore.GetEquipmentAssetAsync(
                        caller,
                        Singleton<EquipmentStore>.Instance.userEquipment[equipmentId].ExperienceUnit,
                        slot,
                        OnIconUpdate);
                },
                () => { if (failureCallback != null) failureCallback(); });
        }
    }

    public static void CraftingLink()
    {
        // A running craft takes priority and the dialogs open for that item; if its id is not in
        // userEquipment, the method returns without opening anything.
        if (Singleton<EquipmentStore>.Instance.crafts.Count > 0)
        {
            int craftingEquipmentId = Singleton<EquipmentStore>.Instance.GetCraftingEquipmentId();
            UserExperienceUnit model;
            if (!Singleton<EquipmentStore>.Instance.userEquipment.TryGetValue(craftingEquipmentId, out model))
            {
                return;
            }
            ExperienceUnitSlot validSlot = model.ExperienceUnit.GetValidSlot();
            KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>((UserHero)null);
            KrakenScreenController.Instance.ShowDialog<EquipmentSelectionDialogController>(model.ExperienceUnit.type, validSlot);
        }
        else
        {
            // With no craft running, an id of 0 or less means nothing craftable, and no dialog
            // opens.
            int craftableExperienceUnitId = Singleton<EquipmentStore>.Instance.GetCraftableExperienceUnitId();
            if (craftableExperienceUnitId > 0)
            {
                UserExperienceUnit model2 = Singleton<EquipmentStore>.Instance.userEquipment[craftableExperienceUnitId];
                ExperienceUnitSlot validSlot2 = model2.ExperienceUnit.GetValidSlot();
                KrakenScreenController.Instance.ShowDialog<DragonSpireDialogController>((UserHero)null);
                KrakenScreenController.Instance.ShowDialog<EquipmentSelectionDialogController>(model2.ExperienceUnit.type, validSlot2);
            }
        }
    }

    public static bool CraftingAvailable()
    {
        return Singleton<EquipmentStore>.Instance.CraftingAvailable();
    }

    /// <summary>
    /// Each of the three checks below shows a Cannot Craft alert whose callback runs
    /// failureCallback, and returns before any cost is read.
    /// </summary>
    public static void CraftingStart(GameObject requestingController, int equipmentId, int level, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null)
    {
        UserExperienceUnit userExperienceUnit;
        if (!Singleton<EquipmentStore>.Instance.userEquipment.TryGetValue(equipmentId, out userExperienceUnit))
        {
            KrakenScreenController.Instance.ShowAlertModal("Cannot Craft",
                String.Format("Unknown Equipment Id {0}", equipmentId), null, 
                () => { if (failureCallback != null) failureCallback(); }, null);
            return;
        }

        // CanLevelUp is checked on the item as a whole; the requested level is looked up
        // separately in its level curve below.
        if (!userExperienceUnit.CanLevelUp())
        {
            KrakenScreenController.Instance.ShowAlertModal("Cannot Craft",
                String.Format("Equipment Id {0} level {1} cannot be reached", equipmentId, level), null, 
                () => { if (failureCallback != null) failureCallback(); }, null);
            return;
        }

        ExperienceUnitLevel expuLevel;
        if (!userExperienceUnit.ExperienceUnit.LevelCurve.levels.TryGetValue(level, out expuLevel))
        {
            KrakenScreenController.Instance.ShowAlertModal("Cannot Craft",
                String.Format("Equipment Id {0} level {1} doesn't exist", equipmentId, level), null, 
                () => { if (failureCallback != null) failureCallback(); }, null);
            return;
        }

        // A missing cost counts as 0; for example, a level with only costRes1 = 500 confirms 500,
        // 0, 0, 0.
        float costRes1 = expuLevel.costRes1.HasValue ? expuLevel.costRes1.Value : 0;
        float costRes2 = expuLevel.costRes2.HasValue ? expuLevel.costRes2.Value : 0;
        float costRes3 = expuLevel.costRes3.HasValue ? expuLevel.costRes3.Value : 0;
        float costRes4 = expuLevel.costRes4.HasValue ? expuLevel.costRes4.Value : 0;

        // Deferred so it can run now or after a running craft is sped up; the craft request goes
        // out only once ConfirmResources calls its continuation, and always with usePoints true.
        OperationContinueCallback startCrafting = delegate ()
        {
            ConfirmResources(
                requestingController,
                costRes1, costRes2, costRes3, costRes4,
                delegate ()
                {
                    SendCraftingCall(requestingController, equipmentId, level, true, successCallback, failureCallback);
                });
        };

        // No craft running means the new craft can start at once.
        if (Singleton<EquipmentStore>.Instance.crafts.Count <= 0)
        {
            startCrafting();
        }
        else
        {
            int craftingEquipmentId = Singleton<EquipmentStore>.Instance.GetCraftingEquipmentId();
            // A running craft with a positive id is offered for speedup: the first two store
            // delegates both confirm a speedup and then start this craft, and the third reports
            // failure.
            if (craftingEquipmentId > 0)
            {
                CraftingTimerTracker tracker = (CraftingTimerTracker)TimerTrackingController.Instance.GetTracker(TimerType.CRAFTING, craftingEquipmentId);

                StoreService.SpeedupStoreLink(tracker, false, null, delegate ()
                {
                    CraftingSpeedup(requestingController, tracker, startCrafting);
                }, delegate ()
                {
                    CraftingSpeedup(requestingController, tracker, startCrafting);
                }, delegate ()
                {
                    if (failureCallback != null) failureCallback();
                });
            }
            else
            {
                // A craft count above 0 with no positive crafting id still refuses the new craft.
                KrakenScreenController.Instance.ShowAlertModal("Cannot Craft",
                    String.Format("Another piece of equipment is currently being crafted."), null, 
                    () => { if (failureCallback != null) failureCallback(); }, null);
            }
        }
    }

    /// <summary>
    /// Created resources are synced before the craft request; if the sync fails, the same failure
    /// callback runs and CraftEquipment is never called.
    /// </summary>
    private static void SendCraftingCall(GameObject requestingController, int equipmentId, int level, bool usePoints, OperationContinueCallback successCallback = null, OperationContinueCallback failureCallback = null)
    {
        ActivityIndicatorController.StartActivityIndicator(requestingController, true);
        ResourceUpdateController.Instance.SyncCreatedResources(
            (data) =>
            {
                EquipmentManager.CraftEquipment(
                    equipmentId,
                    level,
                    usePoints,
                    OperationSuccessRemoteCallback(requestingController, successCallback),
                    OperationFailureRemoteCallback(requestingController, failureCallback),
                    true);
            },
            OperationFailureRemoteCallback(requestingController, failureCallback));
    }

    public static void CraftingRequestHelp(GameObject requestingController)
    {
        if (Singleton<GroupStore>.Instance.groupId.HasValue && requestingController != null)
        {
            ActivityIndicatorController.StartActivityIndicator(requestingController, true);
        }
    }

    public static void CraftingSpeedup(GameObject requestingController, CraftingTimerTracker tracker, OperationContinueCallback continueCallback = null)
    {
        // A tracker with a null model gets only an alert, and continueCallback does not run.
        Crafting model = tracker.Model;
        if (model != null)
        {
            string name = model.UserEquipment.ExperienceUnit.name;
            // For example, a level 3 item named Sword gives "Finish crafting Sword lv3".
            string message = String.Format("Finish crafting {0} lv{1}", name, model.equipmentLevel);
            OperationContinueCallback speedupCrafting = delegate ()
            {
                // Runs only after ConfirmPoints accepts the cost from tracker.GetSpeedupCost(); on
                // success continueCallback runs, which in CraftingStart starts the next craft.
                PointsManager.BuyCraftingSpeedup(
                    model.equipmentId,
                    PointsOperationSuccessRemoteCallback(requestingController, continueCallback, "crafting"),
                    KrakenUtility.GetDefaultFailureCallback(requestingController),
                    true);
            };

            ConfirmPoints(
                requestingController,
                tracker.GetSpeedupCost(),
                "Speed Up", message,
                speedupCrafting);
        }
        else
        {
            KrakenScreenController.Instance.ShowAlertModal("Missing Equipment Crafting", "The crafting you are speeding up is missing!");
        }
    }
}
