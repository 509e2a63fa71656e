/*
 * Facebook SDK sign-in for the login screen, and for linking a Facebook account to the current
 * game user. Both paths request the public_profile and email read permissions, then use the access
 * token string. Login sends it through FacebookLogin and routes the packet to OnLoginSuccess.
 * AttemptLink asks LinkManager for link selections and hands them to the base ShowLinkUI.
 * Analytics are bracketed by StartLogin and EndLogin under the "facebook" key, and the activity
 * indicator started on a login attempt is stopped in the callbacks.
 */
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.SharedAuthManager;
using Facebook.Unity;
using static LinkManager;
using Newtonsoft.Json.Linq;
using Kraken.Utility;

public class FacebookLoginController : BaseSocialLoginController
{
    #region Properties

    public override string serviceName { get { return new LocalizedString("Facebook"); } }

    #endregion

    #region Login

    public override void Login()
    {
        AudioController.Instance.PlayInterfaceRegistrationThirdPartyLogin();
        FB.LogInWithReadPermissions(new List<string> { "public_profile", "email" }, result =>
        {
            // Only a logged-in SDK state with neither cancellation nor an error string proceeds.
            // The branches below pick the most specific message, and fall back to a generic one
            // when no other case matches.
            if (FB.IsLoggedIn && !result.Cancelled && string.IsNullOrEmpty(result.Error))
            {
                ActivityIndicatorController.StartActivityIndicator(gameObject, true);        
                KrakenAnswers.Instance.StartLogin("facebook");
                var loginAuth = new FacebookLogin(result.AccessToken.TokenString);
                loginAuth.Login<LoginPacket>(OnLoginSuccess, OnLoginFailure);
            }
            else if(result != null && result.Cancelled)
            {
                ShowError(new LocalizedString("Facebook login was cancelled."));
            }
            else if(result != null && !string.IsNullOrEmpty(result.Error))
            {
                ShowError(string.Format(new LocalizedString("Facebook login error: {0}"), result.Error));
            }
            else
            {
                ShowError(new LocalizedString("Facebook login did not succeed."));
            }
        });
    }

    #endregion

    #region Account Linking

    public override void AttemptLink()
    {
        AudioController.Instance.PlayInterfaceSettingsLinkUser();
        FB.LogInWithReadPermissions(new List<string> { "public_profile", "email" }, result =>
        {
            bool loggedIn = false;
            if (FB.IsLoggedIn)
            {
                // Prefers the token in this result and falls back to the SDK's current token, so a
                // session that was already open still yields a token.
                AccessToken accessToken = null;
                if (result != null && result.AccessToken != null)
                {
                    accessToken = result.AccessToken;
                }
                else if (AccessToken.CurrentAccessToken != null)
                {
                    accessToken = AccessToken.CurrentAccessToken;
                }

                if (accessToken != null)
                {
                    var continueLoginCall = new FacebookLogin(accessToken.TokenString);
                    var authentication = new FacebookAuthentication(accessToken.TokenString);
                    LinkManager.Facebook.GetSelections(authentication, (linkSelections) =>
                    {
                        ShowLinkUI(linkSelections, authentication, continueLoginCall);
                    }, OnLoginFailure, true);
                    // This is set once the selection request is sent, not when it returns. The
                    // error below therefore covers only a missing login or a missing token;
                    // request failures go through OnLoginFailure.
                    loggedIn = true;
                }
            }

            if (!loggedIn)
            {
                ShowError(new LocalizedString("Facebook login did not succeed."));
            }
        });
    }

    protected override void LinkUsers(int selectedGameId, int selectedUserId, ILinkServiceAuthentication authentication, ILoginAuth continueLoginCall)
    {
        // Sends a one-entry map from the chosen game id to the chosen user id. The cast throws
        // InvalidCastException if authentication is not a FacebookAuthentication, so callers pass
        // the object built in AttemptLink.
        LinkManager.Facebook.LinkUsers((FacebookAuthentication)authentication, new System.Collections.Generic.Dictionary<int, int>() { { selectedGameId, selectedUserId } }, GetLinkUsersSuccessCallback(continueLoginCall), OnLoginFailure, true);
    }

    #endregion

    #region Callbacks

    /// <summary>
    /// A reply with an empty access token is still forwarded to LoginController and logged as a
    /// completed request. It counts as not logged in, and the player is told that no linked user
    /// was found.
    /// </summary>
    private void OnLoginSuccess(LoginPacket packet)
    {
        bool loginSuccess = !string.IsNullOrEmpty(packet.accessToken);

        KrakenAnswers.Instance.EndLogin("facebook", true, loginSuccess);

        if (gameObject != null) { ActivityIndicatorController.StopActivityIndicator(gameObject); }

            OnFireLoginSuccessEvent(packet);

        if (string.IsNullOrEmpty(packet.accessToken))
        {
            ActiveKrakenScreenController.Instance.ShowModal<AlertModalController>(new LocalizedString("No linked users"), new LocalizedString("No existing users were found linked to this Facebook account."), null, new LocalizedString("OK"), null);
        }
    }

    private void OnLoginFailure()
    {
        KrakenAnswers.Instance.EndLogin("facebook", false);
        OnLoginFailure(null, new LocalizedString("Could not link with Facebook. Try again later."));
    }

    /// <summary>
    /// The data argument is not read. This stops the spinner, re-enables the login button so the
    /// player can retry, and shows the message in the error color.
    /// </summary>
    private void OnLoginFailure(JObject data, string message)
    {
        if (gameObject != null) { ActivityIndicatorController.StopActivityIndicator(gameObject); }
        loginButton.interactable = true;
        ShowError(message);
    }

    #endregion
}
