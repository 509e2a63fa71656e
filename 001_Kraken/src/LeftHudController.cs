/*
 * Links the left HUD's activity menu to a closing area. The area is put in use while the menu is
 * OPEN and released for any other state, and clicking it or pressing back closes the menu. Start
 * sets up the button and menu and observes the menu state; OnEnable and OnDisable add and remove
 * that same observation.
 */
using UnityEngine;
using JALMELIO.UI;

public class LeftHudController : AbstractViewController {
    #region Controlled Entities

    [Header("Controlled Entities")]
    public ActivityMenuButtonController activityMenuButtonController;
    public HudClosingAreaController leftHudClosingArea;

    #endregion

    protected override void Start() {
        base.Start();
        this.activityMenuButtonController.Setup();
        this.activityMenuButtonController.activityMenuController.Setup();
        this.activityMenuButtonController.activityMenuController.ObserveState(OnActivityMenuStateUpdate);
    }

    protected override void OnEnable() {
        base.OnEnable();
        this.activityMenuButtonController.activityMenuController.ObserveState(this.OnActivityMenuStateUpdate);
    }

    protected override void OnDisable() {
        base.OnDisable();
        this.activityMenuButtonController.activityMenuController.RemoveStateObservation(this.OnActivityMenuStateUpdate);
    }
    
    public bool OnBack() {
        return this.activityMenuButtonController.activityMenuController.Close();
    }

    public void OnActivityMenuStateUpdate(BaseMovingHUDController.State state) {
        if (state == BaseMovingHUDController.State.OPEN) {
            leftHudClosingArea.Use();
        } else {
            leftHudClosingArea.StopUsing();
        }
    }

    public void OnLeftHudClosingAreaClick() {
        this.OnBack();
    }
}
