/*
 * A dialog for choosing the username of a new account. OnUsernameChanged validates the field on
 * each edit and enables or disables the button. OnCreateButtonClicked locks the form, starts the
 * activity indicator for this dialog and calls AuthManager.CreateGameUser. On success the login
 * packet goes to the LoginController passed to Setup. On failure the player is either sent to the
 * login screen, when an active user already exists, or shown the error before the form unlocks.
 */
using JALMELIO.Extension;
using Kraken.Utility;
using System;
using UnityEngine;
using UnityEngine.UI;

public class NewUserDialogController : KrakenDialogController {
    #region Member Variables

    public TMPro.TMP_Text error;
    public InputField usernameField;
    public GradientButton button;
    public TMPro.TMP_Text buttonText;

    /// <summary>
    /// Assigned from args[0] in Setup. Both server callbacks depend on it.
    /// </summary>
    public LoginController loginController { get; private set; }
    #endregion

    #region Unity Functions

    protected override void Awake() {
        base.Awake();

        error.text = string.Empty;
        // Runs once at startup, so the button begins disabled for the empty field.
        OnUsernameChanged();
    }
    #endregion

    #region Dialog Implementation

    public override void Setup(params object[] args) {
        loginController = (LoginController)args[0];
    }

    public void OnUsernameChanged() {
        string username = usernameField.text;
        bool actionable = true;
        
        // Rules are checked in order: empty, longer than 16, shorter than 4, then contains a
        // space. The first match decides. For example, "abc" reads too short, and "ab cd" (5
        // chars) passes the length checks but fails on the space.
        if (string.IsNullOrEmpty(username)) {
            error.text = string.Empty;
            actionable = false;
        }
        else if (username.Length > 16) {
            error.text = (string)new LocalizedString("Username too long!");
            actionable = false;
        }
        else if (username.Length < 4) {
            error.text = (string)new LocalizedString("Username too short!");
            actionable = false;
        }
        else if (username.Contains(" ")) {
            error.text = (string)new LocalizedString("Invalid character");
            actionable = false;
        }
        else {
            error.text = string.Empty;
        }

       
        button.Actionable = actionable;
    }

    public void OnCreateButtonClicked() {
		AudioController.Instance.PlayInterfaceRegistrationCreateUser();
		
        usernameField.interactable = false;
        button.interactable = false;

        buttonText.text = (string)new LocalizedString("Loading...");
        error.text = string.Empty;

        // start the activity indicator
        ActivityIndicatorController.StartActivityIndicator(gameObject, true);

        Singleton<Kraken.Utility.KrakenAnswers>.Instance.StartCreateUser("create");
        AuthManager.CreateGameUser<LoginPacket>(null, usernameField.text,
            (data) => {
                Singleton<Kraken.Utility.KrakenAnswers>.Instance.EndCreateUser("create", true);
                // stop the activity indicator
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                loginController.ProcessLoginPacket(data);
            },
            (data, message) => {
                Singleton<Kraken.Utility.KrakenAnswers>.Instance.EndCreateUser("create", false);
                // stop the activity indicator
                ActivityIndicatorController.StopActivityIndicator(gameObject);

                // A server exception message is preferred over the callback's message text.
                if (data != null && !string.IsNullOrEmpty(data.exception)) {
                    // An already active user is sent to the login screen instead of seeing an
                    // error. The controls below are re-enabled in either case.
                    if (!string.IsNullOrEmpty(data.code) && data.code.Equals(LoginFailurePacket.ACTIVE_USER_EXISTS))
                    {
                        loginController.EnterLoginScreen();
                    }
                    else
                    {
                        AudioController.Instance.PlayInterfaceRegistrationErrorResult();
						error.text = data.exception;
                    }
                }
                else {
                    AudioController.Instance.PlayInterfaceRegistrationErrorResult();
					error.text = message;
                }

                // Restores the form so the player can try again.
                button.interactable = true;
                usernameField.interactable = true;
                buttonText.text = (string)new LocalizedString("Continue");
            }, true);
    }

    public void OnLogin() {
        ActiveKrakenScreenController.Instance.ShowDialog<LinkServiceSelectionDialogController>();
    }
    #endregion
}
