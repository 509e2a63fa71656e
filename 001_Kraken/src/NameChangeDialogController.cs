/*
 * Dialog that lets the player choose a new username by consuming the tutorial rename token. OnShow
 * subscribes to that token in ItemStore and to the game user in UserStore, calling each handler
 * once right away so the view matches current state, and OnHide removes both observers. The token
 * decides whether the dialog works as a rename form or only as a close button, while
 * OnUsernameChanged checks the typed text against configured length limits. Submitting locks the
 * form, calls UserManager.ConsumeRenameToken, and then either closes on success or shows the error
 * and unlocks the form.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class NameChangeDialogController : KrakenDialogController
{
  [Header("Header")]
  public Image avatarImage;

  [Header("Content")]
  public TMPro.TMP_Text error;
  public InputField usernameField;
  public GradientButton button;
  public TMPro.TMP_Text buttonText;

  /// <summary>
  /// True only while the user holds at least one rename token; OnChooseButtonClicked reads it to
  /// choose between submitting and closing.
  /// </summary>
  private bool canChangeName;

  public LoginController loginController { get; private set; }

  protected override void Awake()
  {
    base.Awake();
  }

  public override void OnShow()
  {
    base.OnShow();

    error.text = string.Empty;
    // Limits typing to the same configured maximum that the too-long check in OnUsernameChanged
    // uses.
    usernameField.characterLimit = ConfigStore.Instance.GameConfig.val.usernameMaxLength;
    // Validates any text already in the field so the button state is right when the dialog opens.
    OnUsernameChanged();
    
    // Monitor special rename token
    ItemStore.Instance.userItems.ObserveKey(
      ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId,
      OnRenameTokenChanged);
    // The key observer fires only on later changes, so the handler is called once by hand with a
    // null old value and the current token, or null when the user has none.
    OnRenameTokenChanged(null, ItemStore.Instance.userItems.GetValueOrNull(ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId));

    UserStore.Instance.observableGameUser.Observe(OnUserUpdate);
    OnUserUpdate();
  }

  public override void OnHide()
  {
    base.OnHide();

    ItemStore.Instance.userItems.RemoveObservationOnKey(
      ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId,
      OnRenameTokenChanged);

    UserStore.Instance.observableGameUser.RemoveObservation(OnUserUpdate);
  }
  
  public void OnRenameTokenChanged(UserCounterUnit oldToken, UserCounterUnit newToken)
  {
    // A missing token or a count of zero turns renaming off.
    this.canChangeName = newToken != null && newToken.count > 0;
    if (this.canChangeName)
    {
      usernameField.interactable = true;
      buttonText.text = new LocalizedString("CHOOSE");
    }
    else
    {
      usernameField.interactable = false;
      // The button is made interactable so it can act as a close button; Actionable, which
      // OnUsernameChanged sets, is a separate property and is left unchanged here.
      button.interactable = true;
      buttonText.text = new LocalizedString("CLOSE");
    }
  }

  public void OnUserUpdate()
  {
    GameUser user = UserStore.Instance.gameUser;
    // Only the item avatar type carries a usable avatar id; any other type loads asset 0, falling
    // back to "Default_Avatar".
    int avatarImageId = user.avatarType == (int)GameUser.AvatarType.ITEM ? user.avatarId : 0;
    AssetStore.Instance.GetItemAssetAsync(
      this,
      avatarImageId,
      (Sprite sprite) => avatarImage.sprite = sprite,
      "Default_Avatar");
  }

  public void OnUsernameChanged()
  {
    string text = this.usernameField.text;
    bool actionable = true;

    // Checks run in order and the first failing one sets the message. Empty text disables the
    // button without showing an error. For example, with a minimum of 3, "ab" shows "Username too
    // short!".
    if (string.IsNullOrEmpty(text))
    {
      error.text = string.Empty;
      actionable = false;
    }
    else if (text.Length > ConfigStore.Instance.GameConfig.val.usernameMaxLength)
    {
      error.text = new LocalizedString("Username too long!");
      actionable = false;
    }
    else if (text.Length < ConfigStore.Instance.GameConfig.val.usernameMinLength)
    {
      error.text = new LocalizedString("Username too short!");
      actionable = false;
    }
    else if (text.Contains(" "))
    {
      error.text = new LocalizedString("Invalid character");
      actionable = false;
    }
    else
    {
      error.text = string.Empty;
    }

    button.Actionable = actionable;
  }

  public void OnChooseButtonClicked()
  {
    // Without a token the button reads CLOSE, so a click only hides the dialog.
    if (this.canChangeName == false)
    {
      KrakenScreenController.Instance.HideDialog<NameChangeDialogController>();
      return;
    }
    
    AudioController.Instance.PlayInterfaceRegistrationCreateUser();
    // The form stays locked until the failure callback re-enables it; on success the dialog hides
    // instead.
    usernameField.interactable = false;
    button.interactable = false;
    buttonText.text = new LocalizedString("Submitting...");
    error.text = string.Empty;
    ActivityIndicatorController.StartActivityIndicator(this.gameObject, true);
    
    UserManager.ConsumeRenameToken(ConfigStore.Instance.GameConfig.val.tutorialRenameTokenId,
      usernameField.text,
      gameObject.GetDefaultSuccessCallback<JObject>(
        (JObject data) => KrakenScreenController.Instance.HideDialog<NameChangeDialogController>()),
      (LoginFailurePacket data, string message) =>
      {
        ActivityIndicatorController.StopActivityIndicator(this.gameObject);
        
        // A server exception message takes priority over the generic failure message, and both
        // paths play the same error sound.
        if (data != null && !string.IsNullOrEmpty(data.exception))
        {
          AudioController.Instance.PlayInterfaceRegistrationErrorResult();
          error.text = data.exception;
        }
        else
        {
          error.text = message;
          AudioController.Instance.PlayInterfaceRegistrationErrorResult();
        }
        
        button.interactable = true;
        usernameField.interactable = true;
        buttonText.text = new LocalizedString("CHOOSE");
      },
      true
    );
  }
}
