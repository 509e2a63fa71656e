/*
 * Shared base for the social login buttons. Subclasses supply Login, AttemptLink and LinkUsers,
 * and reuse the helpers here for feedback and linking. A login result is handed to the scene's
 * LoginController. A link attempt fetches link selections and passes them to ShowLinkUI, which
 * asks the player to confirm; the confirmed choice goes back to the subclass's LinkUsers. A
 * successful link stores the login to continue with in BaseAuthStore and restarts the application.
 * Messages go to one shared text field, colored by outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMELIO;
using JALMELIO.SharedAuthManager;
using static LinkManager;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class BaseSocialLoginController : MonoBehaviour
{
    #region Members

    public Button loginButton;
    public TMP_Text message;
    public Color successMessageColor;
    public Color errorMessageColor;

    #endregion

    #region Properties

    /// <summary>
    /// Service label put into the link prompts through string.Format. The base value is empty, so
    /// subclasses override it to get a readable prompt.
    /// </summary>
    public virtual string serviceName { get { return string.Empty; } }

    #endregion

    #region Life Cycle

    protected virtual void Start()
    {
        message.gameObject.SetActive(false);
    }

    #endregion

    #region Login

    public abstract void Login();

    #endregion

    #region Account Linking

    public abstract void AttemptLink();

    protected abstract void LinkUsers(int selectedGameId, int selectedUserId, ILinkServiceAuthentication authentication, ILoginAuth continueLoginCall);

    #endregion

    #region Helper Functions

    /// <summary>
    /// Plays the error sound, then shows the text in errorMessageColor. ShowMessage below does the
    /// same with the info sound and successMessageColor.
    /// </summary>
    protected virtual void ShowError(string text)
    {
        AudioController.Instance.PlayInterfaceRegistrationErrorResult();
        ShowMessage(text, errorMessageColor);
    }
    protected virtual void ShowMessage(string text)
    {
        AudioController.Instance.PlayInterfaceRegistrationInfoResult();
        ShowMessage(text, successMessageColor);
    }
    protected virtual void ClearMessage()
    {
        if (message != null)
        {
            message.gameObject.SetActive(false);
            message.text = string.Empty;
        }
    }
    /// <summary>
    /// Does nothing when no message field is assigned, so feedback is silently dropped in that
    /// case.
    /// </summary>
    protected virtual void ShowMessage(string text, Color color)
    {
        if (message != null)
        {
            message.gameObject.SetActive(true);
            message.color = color;
            message.text = text;
        }
    }

    /// <summary>
    /// Looks up the scene's LoginController on every call. When none exists, the packet is not
    /// delivered anywhere.
    /// </summary>
    protected virtual void OnFireLoginSuccessEvent(LoginPacket packet)
    {
        var loginController = FindObjectOfType<LoginController>();
        if (loginController != null)
        {
            loginController.ProcessLoginPacket(packet);
        }
    }

    /// <summary>
    /// Splits the server's selections, which map a game id to its users, into the logged-in user
    /// and every other user. With nobody found, a notice is shown. With only the logged-in user,
    /// the player is asked to link this service to it. Otherwise the first other user is offered as
    /// a swap target, even when several exist.
    /// </summary>
    protected virtual void ShowLinkUI(LinkSelectionPacket selectionsPacket, ILinkServiceAuthentication authentication, ILoginAuth continueLoginCall)
    {
        int loggedInGameUser = UserStore.Instance.gameUser.userId;
        int currentGameId = 0;
        GameUser currentGameUser = null;
        var linkedGameUsers = new List<JALMELIO.Tuple<int, GameUser>>();

        foreach (var selections in selectionsPacket.linkSelections)
        {
            foreach (var user in selections.Value)
            {
                if (user.userId == loggedInGameUser)
                {
                    // When the logged-in user appears under several game ids, the last one visited
                    // wins.
                    currentGameId = selections.Key;
                    currentGameUser = user;
                }
                else
                {
                    linkedGameUsers.Add(new JALMELIO.Tuple<int, GameUser>(selections.Key, user));
                }
            }
        }

        if (currentGameUser == null && linkedGameUsers.Count == 0)
        {
            ShowMessage(new LocalizedString("Link cannot be done at this time."));
            return;
        }
        if (linkedGameUsers.Count == 0)
        {
            // currentGameUser is non-null here, because the case with neither a match nor other
            // users returned above.
            KrakenScreenController.Instance.ShowConfirmationModal(new LocalizedString("Link?"), string.Format(new LocalizedString("This {0} account will be associated with this game user. Continue?"), serviceName), null, () =>
            {
                LinkUsers(currentGameId, currentGameUser.userId, authentication, continueLoginCall);
            });
        }
        else
        {
            int gameId = linkedGameUsers.First().First;
            GameUser linkedGameUser = linkedGameUsers.First().Second;

            string existingCredentials = UserStore.Instance.gameUser.username;
            if (linkedGameUser.userId == loggedInGameUser)
            {
                ShowMessage(new LocalizedString("Already linked!"));
                loginButton.interactable = false;
            }
            else
            {
                string message = string.Format(new LocalizedString("This {0} account is already associated with {1}. Swap to {1}? (You will lose access to {2})"), serviceName, linkedGameUser.username, existingCredentials);

                KrakenScreenController.Instance.ShowConfirmationModal(new LocalizedString("Swap?"), message, null, () =>
                {
                    LinkUsers(gameId, linkedGameUser.userId, authentication, continueLoginCall);
                });
            }
        }
    }

    /// <summary>
    /// The returned callback ignores the server result. The login object must be stored before
    /// Restart so that it is in place when the application comes back up.
    /// </summary>
    protected virtual RemoteSuccessCallback<JObject> GetLinkUsersSuccessCallback(ILoginAuth overrideLogin)
    {
        return result =>
        {
            BaseAuthStore.overrideLogin = overrideLogin; //Set override for login to let the authstore know there was a login object being attempted
            KrakenApplication.Instance.Restart();
        };
    }

    #endregion
}
