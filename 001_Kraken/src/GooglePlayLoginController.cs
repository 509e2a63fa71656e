/*
 * Signs the player in with Google Play Games on Android and passes the result to either a login
 * flow or an account-link flow. Login and AttemptLink each store their continuation in
 * authSuccessCallback before calling InternalLogin, which authenticates with the platform. Success
 * runs the stored continuation: DoLogin sends a server login, and DoLinkFlow fetches link
 * selections for the link UI. Each failure goes through OnLoginFailure, which records analytics,
 * stops the spinner, re-enables the button and shows an error. The IClientSideSocialService
 * members let a settings screen query, start and end the platform sign-in without the server
 * flows.
 */
using System;
using JALMELIO.SharedAuthManager;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using Kraken.Utility;

public class GooglePlayLoginController : BaseSocialLoginController, IClientSideSocialService
{
    public override string serviceName { get { return (string)new LocalizedString("Google Play"); } } // can't be static because of localization

    /// <summary>
    /// OnAuthenticationSuccess calls this without a null check, so every path into InternalLogin
    /// must set it first.
    /// </summary>
    private Action<string> authSuccessCallback;

    protected override void Start()
    {
        base.Start();
    }

    public override void Login()
    {
        AudioController.Instance.PlayInterfaceRegistrationThirdPartyLogin();
        this.authSuccessCallback = DoLogin;
        InternalLogin();
    }

    public override void AttemptLink()
    {
        AudioController.Instance.PlayInterfaceSettingsLinkUser();
        this.authSuccessCallback = DoLinkFlow;
        InternalLogin();
    }

    protected override void LinkUsers(int selectedGameId, int selectedUserId, LinkManager.ILinkServiceAuthentication authentication, ILoginAuth continueLoginCall)
    {
        // The single chosen pair goes into a dictionary that maps the game id to the user id. A
        // failure is reported through the parameterless OnLoginFailure.
        LinkManager.GooglePlayGameService.LinkUsers(
            (LinkManager.GooglePlayGameServiceAuthentication)authentication,
            new System.Collections.Generic.Dictionary<int, int>() { { selectedGameId, selectedUserId } },
            GetLinkUsersSuccessCallback(continueLoginCall),
            OnLoginFailure
        );
    }

    private void InternalLogin()
    {
        // On Android the button is disabled and a spinner starts here, and the completion paths
        // undo them. On any other platform only an error message is shown.
        switch (Application.platform)
        {
            case RuntimePlatform.Android:
                loginButton.interactable = false;
                ActivityIndicatorController.StartActivityIndicator(this.gameObject);
                PlayGamesPlatform.Instance.Authenticate(OnAuthenticationComplete);
                break;
            default:
                ShowError((string)new LocalizedString("Android device builds only! Sorry!"));
                break;
        }
    }

    private void OnAuthenticationComplete(bool success)
    {
        if (success)
        {
            OnAuthenticationSuccess();
        }
        else
        {
            OnLoginFailure();
        }
    }

    private void OnAuthenticationSuccess()
    {
        // Only the presence of each token is logged, never its value.
        string serverAuthCode = PlayGamesPlatform.Instance.GetServerAuthCode();

        Debug.LogError("Authenticated: " + PlayGamesPlatform.Instance.IsAuthenticated());
        Debug.LogError("Server Auth Code: " + (string.IsNullOrEmpty(serverAuthCode) ? "missing" : "received"));
        Debug.LogError("ID Token: " + (string.IsNullOrEmpty(PlayGamesPlatform.Instance.GetIdToken()) ? "missing" : "received"));

        this.authSuccessCallback(null);
    }

    private void DoLogin(string authCode)
    {
        // This analytics start is paired with EndLogin in OnLoginSuccess or OnLoginFailure.
        KrakenAnswers.Instance.StartLogin("googleplay");

        new GooglePlayGameServicesLogin(authCode).Login<LoginPacket>(OnLoginSuccess, OnLoginFailure);
    }

    private void DoLinkFlow(string authCode)
    {
        // The spinner is stopped and the button re-enabled before the link UI opens. A new
        // GooglePlayGameServicesLogin goes along with it, so login can continue after the accounts
        // are linked.
        string userId = PlayGamesPlatform.Instance.GetUserId();
        LinkManager.GooglePlayGameServiceAuthentication authentication = new LinkManager.GooglePlayGameServiceAuthentication(authCode);

        LinkManager.GooglePlayGameService.GetSelections(
            authentication,
            linkSelections =>
            {
                ActivityIndicatorController.StopActivityIndicator(this.gameObject);
                loginButton.interactable = true;
                ShowLinkUI(linkSelections, authentication, new GooglePlayGameServicesLogin(authCode));
            },
            OnLoginFailure);
    }

    private void OnLoginSuccess(LoginPacket packet)
    {
        // Success is counted only when the packet carries a non-empty access token. The second
        // argument to EndLogin is true in either case.
        bool success = !string.IsNullOrEmpty(packet.accessToken);
        KrakenAnswers.Instance.EndLogin("googleplay", true, success);
        // A destroyed Unity object compares equal to null, so this skips the spinner call once the
        // controller is gone.
        if (this.gameObject != null)
        {
            ActivityIndicatorController.StopActivityIndicator(this.gameObject);
        }
        
        OnFireLoginSuccessEvent(packet);

        ShowMessage((string)new LocalizedString("Linked! No existing users found."));
    }

    /// <summary>
    /// This parameterless overload fits callbacks that take no arguments. It records the failure
    /// and then uses the two-argument overload with a fixed localized message.
    /// </summary>
    private void OnLoginFailure()
    {
        KrakenAnswers.Instance.EndLogin("googleplay", false);
        if (this.gameObject != null)
        {
            ActivityIndicatorController.StopActivityIndicator(this.gameObject);
        }

        OnLoginFailure(null, (string)new LocalizedString("Could not link with Google Play. Try again later."));
    }

    /// <summary>
    /// This signature matches callbacks that supply a JObject, but the data is ignored.
    /// </summary>
    private void OnLoginFailure(JObject data, string message)
    {
        loginButton.interactable = true;
        ShowError(message);
    }

    public bool IsClientSideLoggedIn()
    {
        bool authenticated = PlayGamesPlatform.Instance.IsAuthenticated();

        Debug.LogError("Google Play - authenticated? " + authenticated);

        return authenticated;
    }

    /// <summary>
    /// Unlike InternalLogin, this shows no spinner, records no analytics and has no platform check.
    /// The callback receives the raw result.
    /// </summary>
    public void ClientSideLogin(Action<bool> completionCallback)
    {
        PlayGamesPlatform.Instance.Authenticate(completionCallback);
    }
    
    public void ClientSideLogout()
    {
        PlayGamesPlatform.Instance.SignOut();
    }

    public string GetClientSideUserFriendlyName()
    {
        return PlayGamesPlatform.Instance.GetUserDisplayName();
    }

    /// <summary>
    /// When signed in, a confirmation is shown. Confirming signs out, refreshes settings and clears
    /// googlePlaySilentAuthDeclined. When not signed in, sign-in starts, the flag is cleared only
    /// on success, and settings refresh either way.
    /// </summary>
    public void ClientSideAction()
    {
        if (IsClientSideLoggedIn())
        {
            KrakenScreenController.Instance.ShowConfirmationModal(serviceName, (string)new LocalizedString("Sign out of Google Play?"), null,
                () =>
                {
                    ClientSideLogout();
                    RefreshSettings();
                    PreferenceStore.Instance.googlePlaySilentAuthDeclined = false;
                },
                null, (string)new LocalizedString("Sign Out"));
        }
        else
        {
            ClientSideLogin((bool success) =>
            {
                if (success)
                {
                    PreferenceStore.Instance.googlePlaySilentAuthDeclined = false;
                }
                
                RefreshSettings();
            });
        }
    }

    private void RefreshSettings()
    {
        // This takes the first such controller found in the scene and does nothing if there is
        // none.
        SettingsAccountDetailsController settingsAccountDetailsController = GameObject.FindObjectOfType<SettingsAccountDetailsController>();
        if (settingsAccountDetailsController != null)
        {
            settingsAccountDetailsController.Refresh();
        }
    }
}
