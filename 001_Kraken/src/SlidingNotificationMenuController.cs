using UnityEngine;
using UnityEngine.UI;

public class SlidingNotificationMenuController : MonoBehaviour
{
  [Header("Subcomponents")]
  public RectTransform slidingMenuContainer;
  public Vector2 menuOffsetLeft;
  public Vector2 menuOffsetRight;

  [Header("Button Positions")]
  public RectTransform buttonPositionContainer;
  public RectTransform[] buttonPositions;

  [Header("Buttons")]
  public RectTransform buttonContainer;
  public SlidingNotificationButtonController[] buttons;
  public AnimationCurve slideOutCurve;
  public AnimationCurve slideInCurve;

  [Header("Animation Controls")]
  public float animationDuration = 0.25f;

  public void Setup(bool onLeft)
  {
    slidingMenuContainer.anchoredPosition = onLeft ? menuOffsetLeft : menuOffsetRight;
  }

  /// <summary>
  /// Visible (HIGHLIGHT) buttons take the next free slot in buttonPositions in array order, so the
  /// first visible button gets slot 0. Hidden buttons slide back to buttonContainer's position with
  /// a bounce.
  /// </summary>
  public void RecalculateButtonPositions()
  {
    int activeCount = 0;
    for (int i = 0; i < buttons.Length; i++)
    {
      if (buttonPositionContainer != null) buttonPositionContainer = null;

      Vector3 position = buttonContainer.position;
      AnimationCurve curve = slideInCurve;
      bool bounce = true;

      if (buttons[i].State == SlidingNotificationButtonController.VisibilityState.HIGHLIGHT)
      {
        curve = slideOutCurve;

        Vector3 buttonPosition = buttons[i].transform.position;
        // Only the y comes from the slot, so a button keeps its own x and z. buttonPositions needs
        // at least as many entries as buttons can be HIGHLIGHT at once.
        position = new Vector3(buttonPosition.x, buttonPositions[activeCount].position.y, buttonPosition.z);
        activeCount++;
        bounce = false;
      }

      buttons[i].AnimateToPosition(
          position,
          curve,
          bounce);
    }
  }

  /// <summary>
  /// The realm menu is hidden before the troop activity dialog is shown.
  /// </summary>
  public void OnMarchButtonClick()
  {
    KrakenScreenController krakenScreenController = KrakenScreenController.Instance;
    krakenScreenController.HideRealmMenu();
    krakenScreenController.ShowDialog<TroopActivityDialogController>();
  }
}
