using UnityEngine;

using JALMELIO.UI;

/// <summary>
/// The controller for the bottom HUD, tying the action menu to the closing area and the other HUD buttons.
/// </summary>
public class BottomHudController : AbstractViewController
{
    [Header("Controlled Entities")]
    public RealmButtonController realmMenuButton;
    public ActionMenuController actionMenuController;
    public TroopActivityDialogButtonController troopActivityButton;
    public ClanHelpDialogButtonController clanHelpButton;
    public SlidingNotificationMenuController notificationMenuController;
    public HudClosingAreaController bottomHudClosingArea;
    public LeftHudController leftHud;

    [Header("Locations")]
    public Transform leftButtonLocation;
    public Transform rightButtonLocation;

    /// <summary>
    /// Sets up the controlled entities and moves the HUD above the bottom safe area.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        // Setup must run before observing so the closed position and collider are set before any
        // state change.
        actionMenuController.Setup();
        // OnEnable adds the same observer; the set keeps it only once.
        actionMenuController.ObserveState(OnActionMenuStateUpdate);
        troopActivityButton.Setup();
        clanHelpButton.Setup();
        notificationMenuController.Setup(false);

        RectTransform rectTransform = (RectTransform)transform;
        // Shifts the HUD up by the bottom safe area once; each further Start would add the offset
        // again.
        rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, rectTransform.anchoredPosition.y + KrakenUtility.GetSafeAreaBottom());
    }

    /// <summary>
    /// Observe the action menu while enabled.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        actionMenuController.ObserveState(OnActionMenuStateUpdate);
    }

    /// <summary>
    /// Stop observing the action menu while disabled.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        actionMenuController.RemoveStateObservation(OnActionMenuStateUpdate);
    }

    /// <summary>
    /// Whether a back press can be handled, i.e. the action menu is open.
    /// </summary>
    public bool CanBack()
    {
        return actionMenuController.GetState() == BaseMovingHUDController.State.OPEN;
    }

    /// <summary>
    /// Handles a back press by closing the moving HUDs.
    /// </summary>
    /// <returns>True if anything was closed.</returns>
    public bool OnBack()
    {
        return CloseMovingHud();
    }

    /// <summary>
    /// Uses the closing area while the action menu is open.
    /// </summary>
    /// <param name="state"></param>
    public void OnActionMenuStateUpdate(BaseMovingHUDController.State state)
    {
        if (state == BaseMovingHUDController.State.OPEN) {
            // The closing area is used only while the action menu is open, so a click outside the
            // menu closes it.
            bottomHudClosingArea.Use();
        } else {
            bottomHudClosingArea.StopUsing();
        }
    }

    /// <summary>
    /// Closes the action menu when the closing area is clicked.
    /// </summary>
    public void OnButtomHudClosingAreaClick()
    {
        actionMenuController.Close();
    }

    /// <summary>
    /// Closes the left HUD and the action menu.
    /// </summary>
    /// <returns>True if either was closed.</returns>
    public bool CloseMovingHud()
    {
        bool didClose = leftHud.OnBack();
        // The left HUD is checked first and Close runs every time, so both HUDs close even when
        // the left one already closed.
        didClose = actionMenuController.Close() || didClose;
        return didClose;
    }
}
