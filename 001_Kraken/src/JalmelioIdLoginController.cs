/*
 * Signs in and links with a username and password instead of an SDK token. Both overloads take a
 * finishedCallback that runs after either success or failure, so the calling dialog can restore
 * itself whatever the outcome. Login follows the same success path as the other services, under
 * the "ataid" analytics key. AttemptLink feeds the server's selections into the base ShowLinkUI,
 * whose confirmation calls LinkUsers with the same credentials.
 */
using System;
using JALMELIO;
using JALMELIO.SharedAuthManager;
using static LinkManager;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Kraken.Utility;

/// <summary>
/// Password-based JALMELIO ID login and account linking. The callers pass credentials through the
/// overloads below, not the parameterless base methods.
/// </summary>
public class JalmelioIdLoginController : BaseSocialLoginController
{
    #region Properties

    public override string serviceName { get { return new LocalizedString("JALMELIO ID"); } }

    #endregion

    #region Kraken Screen Controller
    /// <summary>
    /// Both dialog helpers do nothing when no KrakenScreenController instance exists.
    /// </summary>
    public void ShowRegistrationDialog(bool showLoginOption)
    {
        if (KrakenScreenController.Instance != null)
        {
            KrakenScreenController.Instance.ShowDialog<JalmelioIdRegisterDialogController>(showLoginOption);
        }
    }

    public void ShowLoginDialog()
    {
        if (KrakenScreenController.Instance != null)
        {
            KrakenScreenController.Instance.ShowDialog<JalmelioIdLoginDialogController>();
        }
    }
    #endregion

    public void Login(string username, string password, Action finishedCallback)
    {
        AudioController.Instance.PlayInterfaceRegistrationThirdPartyLogin();
        KrakenAnswers.Instance.StartLogin("ataid");
        var loginAuth = new PasswordLogin(username, password);
        // finishedCallback runs after the success or failure handling, so any modal or error is
        // already on screen when the caller is notified.
        loginAuth.Login<LoginPacket>(data =>
        {
            OnLoginSuccess(data);
            finishedCallback();
        }, (data, message) =>
        {
            OnLoginFailure(data, message);
            finishedCallback();
        });
    }

    public void AttemptLink(string username, string password, Action finishedCallback)
    {
        AudioController.Instance.PlayInterfaceSettingsLinkUser();
        var continueLoginCall = new PasswordLogin(username, password);
        var authentication = new JalmelioIdAuthentication(username, password);
        // On success, finishedCallback runs before the link UI is shown. On failure, it runs after
        // the error is displayed.
        JalmelioId.GetSelections(authentication, linkSelections =>
        {
            finishedCallback();
            ShowLinkUI(linkSelections, authentication, continueLoginCall);
        }, (data, message) =>
        {
            OnLoginFailure(data, message);
            finishedCallback();
        }, true);
    }

    // These are overloaded in the more specific functions
    public override void Login()
    {
        throw new NotImplementedException("You should use Login(username, password);");
    }
    public override void AttemptLink()
    {
        throw new NotImplementedException("You should use AttemptLink(username, password);");
    }

    protected override void LinkUsers(int selectedGameId, int selectedUserId, ILinkServiceAuthentication authentication, ILoginAuth continueLoginCall)
    {
        // Uses the same one-entry game-id-to-user-id map as the other services. The cast requires
        // the JalmelioIdAuthentication built in AttemptLink.
        JalmelioId.LinkUsers((JalmelioIdAuthentication)authentication, new System.Collections.Generic.Dictionary<int, int>() { { selectedGameId, selectedUserId } }, GetLinkUsersSuccessCallback(continueLoginCall), OnLoginFailure, true);
    }

    /// <summary>
    /// An empty access token counts as a failed login for analytics. It also produces the "no
    /// linked users" alert after the packet has been forwarded.
    /// </summary>
    private void OnLoginSuccess(LoginPacket packet)
    {
        bool loginSuccess = !string.IsNullOrEmpty(packet.accessToken);

        KrakenAnswers.Instance.EndLogin("ataid", true, loginSuccess);

        if (gameObject != null) { ActivityIndicatorController.StopActivityIndicator(gameObject); }

        OnFireLoginSuccessEvent(packet);

        if (string.IsNullOrEmpty(packet.accessToken))
        {
            ActiveKrakenScreenController.Instance.ShowModal<AlertModalController>(new LocalizedString("No linked users"), string.Format(new LocalizedString("No existing users were found linked to this {0}."), serviceName), null, new LocalizedString("OK"), null);
        }
    }

    private void OnLoginFailure()
    {
        KrakenAnswers.Instance.EndLogin("ataid", false);
        // Stop button spinner (restore to normal state)
        if (gameObject != null) { ActivityIndicatorController.StopActivityIndicator(gameObject); }
        OnLoginFailure(null, string.Format(new LocalizedString("Could not link {0}. Try again later."), serviceName));
    }

    /// <summary>
    /// Unlike the parameterless overload, this one does not stop the activity indicator. It only
    /// re-enables the login button and shows the message.
    /// </summary>
    private void OnLoginFailure(JObject data, string message)
    {
        loginButton.interactable = true;
        ShowError(message);
    }
}
