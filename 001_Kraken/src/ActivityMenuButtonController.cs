/*
 * Shows or hides this HUD button, using its inherited _state and ToggleState, so that it stays
 * CLOSED while the activity menu is OPEN. It also stays CLOSED while the menu has no items.
 * OnEnable subscribes to the menu's state and item-count changes, then calls both handlers once so
 * the button matches the menu right away. OnDisable removes both subscriptions. A click plays a
 * sound and toggles the menu, and the resulting state change hides or shows the button.
 */
using UnityEngine;

public class ActivityMenuButtonController : BaseMovingHUDController
{
  public BasicBadgeController badgeController;
  public ActivityMenuController activityMenuController;

  public override void OnEnable()
  {
    base.OnEnable();

    activityMenuController.ObserveState(OnMenuStateUpdate);
    activityMenuController.ObserveMenuItemCount(OnMenuItemCountUpdate);

    OnMenuStateUpdate(activityMenuController.GetState());
    OnMenuItemCountUpdate(activityMenuController.GetTotalItemCount());
  }

  public override void OnDisable()
  {
    base.OnDisable();

    activityMenuController.RemoveStateObservation(OnMenuStateUpdate);
    activityMenuController.RemoveMenuItemCountObservation(OnMenuItemCountUpdate);
  }

  /// <summary>
  /// The badge total comes from activityMenuController, not from this call's arguments.
  /// </summary>
  public void OnActivityMenuItemBadgeUpdate(bool enabled, bool locked, int badgeCount)
  {
    badgeController.BadgeCount = activityMenuController.GetBadgedItemCount();
  }

  public void OnMenuItemCountUpdate(int totalItemCount)
  {
    // The button only appears when both it and the menu are CLOSED and items exist.
    if (_state == State.CLOSED && totalItemCount > 0 && activityMenuController.GetState() == State.CLOSED)
    {
      ToggleState();
    }
    else if (_state == State.OPEN && totalItemCount == 0)
    {
      ToggleState();
    }
  }
  
  public void OnMenuStateUpdate(State menuState)
  {
    // Reopening the button after the menu closes also requires at least one item.
    if (menuState == State.CLOSED && _state == State.CLOSED && activityMenuController.GetTotalItemCount() > 0)
    {
      ToggleState();
    }
    else if (menuState == State.OPEN && _state == State.OPEN)
    {
      ToggleState();
    }
  }

  public void OnButtonClick()
  {
    AudioController.Instance.PlayInterfaceHudActivity();
    activityMenuController.ToggleState();
  }
}
