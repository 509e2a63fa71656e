/*
 * Handles the action menu's button clicks: each handler either forwards to a service link call or
 * opens a dialog by type through the screen controller's shared instance, while the inherited
 * moving HUD logic slides the menu open and closed.
 */
using UnityEngine;
using UnityEngine.UI;

using JALMELIO.UI;
using JALMELIO.Utility;


/// <summary>
/// BottomHudController calls the inherited Setup once and observes this menu's state to toggle its
/// closing area.
/// </summary>
public class ActionMenuController : BaseMovingHUDController
{

    public void OnAlliesButtonClick()
    {
        AllyService.AllyLink();
    }

    public void OnChestsButtonClick()
    {
        ClanRewardService.ClanChestLink();
    }
    
    public void OnDragonButtonClick()
    {
        HeroService.HeroDialogLink();
    }

    public void OnReportsButtonClick()
    {
        // Reports and settings open their dialogs directly by type rather than through a service
        // link.
        KrakenScreenController.Instance.ShowDialog<CombatDialogController>();
    }

    public void OnResearchButtonClick()
    {
        ResearchService.ResearchLink();
    }

    public void OnShopButtonClick()
    {
        StoreService.StoreLink();
    }

    public void OnTimerQuestButtonClick()
    {
        QuestService.TimerQuestLink();
    }

    public void OnTrainingButtonClick()
    {
        TroopService.TrainingLink();
    }

    public void OnShieldButtonClicked()
    {
        InventoryService.ShieldLink();
    }

    public void OnSettingsButtonClick()
    {
        KrakenScreenController.Instance.ShowDialog<SettingsDialogController>();
    }
}
