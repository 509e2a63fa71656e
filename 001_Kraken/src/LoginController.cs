/*
 * Drives startup from the splash screen to the Main scene. Start clears caches that preferences
 * flag for clearing and then begins login, which retries after each failure with exponential
 * back-off. The login packet leads either to account creation or to the asset download, and either
 * path can wait behind a startup notice the player must acknowledge. While shouldUpdate is set,
 * Update polls the asset store each frame to show progress and time the downloading and extracting
 * phases. When the store finishes, it loads the Main scene or shows the error screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.UI;
using JALMELIO.Utility;
using Kraken;
using Kraken.Utility;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Metrics;

public class LoginController : MonoBehaviour {
    public GameObject downloadContainer;
    public TextMeshProUGUI downloadText;
    public TextMeshProUGUI downloadProgressText;
    public ProgressBar downloadProgressBar;
    public GameObject progressBarContainer;
    public GameObject progressSpinnerContainer;

    public GameObject errorContainer;
    public TextMeshProUGUI downloadError;

    public ButtonStyleController clearCacheButton;
    public NotificationModalController notificationModal;

    public LoadingTipsController loadingTipsController;

    public DownloadQuitMetricsController downloadQuitMetricsController;

    /// <summary>
    /// True only while an asset download is running. DownloadAssets sets it and each of the other
    /// screen methods clears it, and it gates the polling in Update.
    /// </summary>
    private bool shouldUpdate;
    private bool firstUpdate = true;

    /// <summary>
    /// A load-time metric span that DownloadAssets opens and Update closes once the asset store
    /// reports done.
    /// </summary>
    private TimingMetricContext assetDownloadContext;

    /// <summary>
    /// Reset after a successful login and advanced before each retry; its Current value is the
    /// delay in seconds passed to Invoke.
    /// </summary>
    private ExponentialBackoff loginBackOff = new ExponentialBackoff(1f, 2f, 60f);

    private AssetStore assetStore
    {
        get
        {
            return AssetStore.Instance;
        }
    }

    private PreferenceStore preferenceStore
    {
        get
        {
            return PreferenceStore.Instance;
        }
    }

    private TechTreeStore techTreeStore
    {
        get
        {
            return TechTreeStore.Instance;
        }
    }

    private BaseAuthStore authStore
    {
        get
        {
            return BaseAuthStore.Instance;
        }
    }

    private ConfigStore configStore
    {
        get
        {
            return ConfigStore.Instance;
        }
    }

    private LoginStringContainer loginStrings
    {
        get
        {
            return StringContainerController.Instance.loginStringContainer;
        }
    }

    /// <summary>
    /// Apart from its initial value, this is only set to Downloading, Extracting or None, so each
    /// entry into a phase starts its timer once.
    /// </summary>
    AssetDownloadStatus.Status lastStatusUpdate;

    // Start is called before the first frame update
    void Start() {
        Debug.Log("Splash Start");
        var isLatest = false;
        if (KrakenConfig.Instance == null || KrakenConfig.Instance.serverConfiguration == null) {
            EnterNoServerConfigScreen();
            return;
        }

        loadingTipsController.Setup();

        errorContainer.SetActive(false);
        downloadProgressBar.Animated = true;

        // Because isLatest is false, a cache clear comes only from the clearCache preference, and
        // clearing the asset cache always forces a tech-tree clear as well. Each flag is reset
        // before clearing, so one request triggers one clear.
        var shouldClearCache = isLatest || preferenceStore.clearCache;
        var shouldClearTechTree = shouldClearCache || preferenceStore.clearTechTree;

        if (shouldClearCache) {
            preferenceStore.clearCache = false;
            assetStore.ClearCache();
        }

        if (shouldClearTechTree) {
            preferenceStore.clearTechTree = false;
            techTreeStore.ClearCache();
        }

        EnterLoginScreen();
    }

    // Update is called once per frame
    void Update() {
        // Waits for the first frame on which AudioController exists. It then starts the tips after
        // one second and sets the master volume, and does this only once.
        if (firstUpdate && AudioController.Instance != null) {
            loadingTipsController.StartDisplaying(1f);
            firstUpdate = false;
            AudioController.Instance.SetInitialMasterVolume();
        }

        if (shouldUpdate) {
            if (!assetStore.done) {
                UpdateStatus(assetStore.status);
            } else {
                // Only Done counts as success; any other final status shows the error screen.
                var success = (assetStore.status.status == AssetDownloadStatus.Status.Done);

                KrakenApplication.Instance.loadTimeMetrics.EndContext(ref assetDownloadContext);

                if (success) {
                    TutorialManager.ReportDownloadStep(true);
                    EnterMainScene();
                } else {
                    Debug.LogError("Error " + assetStore.status.status);
                    EnterAssetBundleErrorScreen();
                }

            }

            // Comparing with the last timed phase means StartTiming runs only on a transition into
            // downloading or extracting, not on every frame.
            if (lastStatusUpdate != assetStore.status.status)
            {
                if (assetStore.status.status == AssetDownloadStatus.Status.Extracting)
                {
                    Debug.LogError("Starting extraction");
                    lastStatusUpdate = assetStore.status.status;
                    downloadQuitMetricsController.StartTiming("extracting");
                }
                else if (assetStore.status.status == AssetDownloadStatus.Status.Downloading)
                {
                    Debug.LogError("Starting download");
                    lastStatusUpdate = assetStore.status.status;
                    downloadQuitMetricsController.StartTiming("downloading");
                }
            }
        } else
        {
            // Once polling stops, whether through success, error or a screen change, the phase
            // timer is stopped once and the phase is reset to None.
            if (lastStatusUpdate != AssetDownloadStatus.Status.None)
            {
                Debug.LogError("Stopping timer");
                downloadQuitMetricsController.StopTiming();
                lastStatusUpdate = AssetDownloadStatus.Status.None;
            }
        }
    }

    public void EnterNoServerConfigScreen()
    {
        downloadContainer.SetActive(true);
        progressSpinnerContainer.SetActive(false);
        progressBarContainer.SetActive(false);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(false);

        errorContainer.SetActive(false);
        downloadText.text = "No server configuration!\nCheck KrakenConfig";
        shouldUpdate = false;
    }

    public void EnterLoginScreen()
    {
        Debug.Log("Enter Login Screen");
        downloadContainer.SetActive(true);
        progressBarContainer.SetActive(false);
        progressSpinnerContainer.SetActive(true);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(false);

        errorContainer.SetActive(false);
        // Shows the spinner and the login message, then starts LoginWithRetry, which schedules
        // another attempt after every failure.
        downloadText.text = ((string)loginStrings.serverLoginMessage);
        shouldUpdate = false;

        LoginWithRetry();
    }

    void BeginAccountCreation()
    {
        PreferenceStore.Instance.ResetUnfoldings();

        downloadContainer.SetActive(true);
        progressSpinnerContainer.SetActive(true);
        progressBarContainer.SetActive(false);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(false);

        errorContainer.SetActive(false);
        downloadText.text = ((string)loginStrings.serverAccountCreationMessage);
        shouldUpdate = false;

        StartCoroutine(AttemptAccountCreate());
    }

    IEnumerator AttemptAccountCreate()
    {
        // delayTime starts at its serialized value and grows after each attempt, clamped between 1
        // and maxDelayTime. Starting from 0, the waits are 0, 1, 2, 4, 8 and 16 seconds, then 30
        // seconds from then on.
        yield return new WaitForSecondsRealtime(delayTime);

        delayTime = Mathf.Max(1, Mathf.Min(delayTime * 2, maxDelayTime));

        KrakenAnswers.Instance.StartCreateUser("create");

        AuthManager.CreateGameUser<LoginPacket>(null, null,
            (packet) =>
            {
                BaseApplication.Instance.remoteClient.forceResponseLogLocation = null;

                KrakenAnswers.Instance.EndCreateUser("create", true);
                ActivityIndicatorController.StopActivityIndicator(gameObject);
                ProcessLoginPacket(packet);
            },
            (data, message) =>
            {
                BaseApplication.Instance.remoteClient.forceResponseLogLocation = null;

                KrakenAnswers.Instance.EndCreateUser("create", false);
                // Only a failure carrying the ACTIVE_USER_EXISTS code returns to the login screen.
                // Every other failure, including one with no exception data, starts another
                // attempt after the growing delay.
                if (data != null && !String.IsNullOrEmpty(data.exception))
                {
                    if (!String.IsNullOrEmpty(data.code) && data.code.Equals(LoginFailurePacket.ACTIVE_USER_EXISTS))
                    {
                        this.EnterLoginScreen();
                    }
                    else
                    {
                        StartCoroutine(AttemptAccountCreate());
                    }
                }
                else
                {
                    StartCoroutine(AttemptAccountCreate());
                }
            }, true);
    }

    public float maxDelayTime = 30;
    public float delayTime;

    void EnterStartupNoticeScreen(StartupNotice startupNotice, UnityAction okEvent) {
        ActiveKrakenScreenController.Instance.HideAll();
        downloadContainer.SetActive(false);
        progressSpinnerContainer.SetActive(false);
        progressBarContainer.SetActive(false);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(true);

        // Tips stop and are hidden while the notice is shown; okEvent decides which screen comes
        // next.
        loadingTipsController.Finish();

        shouldUpdate = false;

        notificationModal.Setup(startupNotice, okEvent);
    }

    void EnterAssetDownloadScreen(GameState gameState) {
        ActiveKrakenScreenController.Instance.HideAll();
        // The clear-cache button appears only when the server configuration enables debug buttons.
        clearCacheButton.gameObject.SetActive(KrakenConfig.Instance.serverConfiguration.enableDebugButtons);
        notificationModal.gameObject.SetActive(false);

        downloadText.text = ((string)loginStrings.defaultAssetBundleMessage);

        progressSpinnerContainer.SetActive(false);
        progressBarContainer.SetActive(true);

        var requiredAssetBundles = GetUserRequiredAssetBundles(gameState);

        assetStore.AddRequiredBundles(requiredAssetBundles);

        AssetDownloader.ERROR_REPORTER = error =>
        {
            KrakenApplication.Instance.feedbackManager.SendDebugInfo(error);
        };

        DownloadAssets();
    }

    void EnterAssetBundleErrorScreen() {
        shouldUpdate = false;
        downloadContainer.gameObject.SetActive(false);
        loadingTipsController.Finish();

        errorContainer.SetActive(true);
        // When the status has details, they go on their own line below the status message.
        var message = loginStrings.GetMessage(assetStore.status);
        if (!String.IsNullOrEmpty(assetStore.status.details))
        {
            message = message + "\n" + assetStore.status.details;
        }
        downloadError.text = message;
    }

    public void DownloadAssetsBypassingSpaceCheck() {
        // Sets a static flag on the downloader, then starts the same download path as
        // DownloadAssets.
        AssetDownloader.BYPASS_EXCEPTION = true;
        DownloadAssets();
    }

    public void DownloadAssets() {
        // Turns on polling in Update, which shows progress and ends the flow. The metric context
        // opened below is closed in Update when the store reports done.
        shouldUpdate = true;
        loadingTipsController.StartDisplaying();
        errorContainer.SetActive(false);
        downloadContainer.SetActive(true);

        TutorialManager.ReportDownloadStep(downloadFinished: false);

        assetDownloadContext.name = "login_times.download_assets";
        KrakenApplication.Instance.loadTimeMetrics.StartContext(ref assetDownloadContext);

        downloadQuitMetricsController.StartTotalTiming();

        assetStore.DownloadAssets(new KrakenAssetDownloadStatus());
    }

    void EnterRestartScreen() {
        ActiveKrakenScreenController.Instance.HideAll();
        downloadContainer.SetActive(true);
        progressSpinnerContainer.SetActive(false);
        progressBarContainer.SetActive(false);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(false);

        downloadText.text = ((string)loginStrings.restartMessage);
        shouldUpdate = false;
    }

    void EnterMainScene() {
        ActiveKrakenScreenController.Instance.HideAll();
        downloadContainer.SetActive(true);
        progressSpinnerContainer.SetActive(false);
        progressBarContainer.SetActive(true);
        clearCacheButton.gameObject.SetActive(false);
        notificationModal.gameObject.SetActive(false);

        // keepActive leaves the last tip visible while the Main scene loads, and the progress bar
        // is reset to 0% for the scene load.
        loadingTipsController.Finish(keepActive: true);

        downloadText.text = ((string)loginStrings.gameLoadingMessage);
        downloadProgressBar.SetProgress(0, animate: false);
        downloadProgressText.text = KrakenUtility.FormatPercentage(0);

        shouldUpdate = false;

        AudioController.Instance.LoadEventMap();

        KrakenApplication.Instance.ApplicationLoadScene("Main", LoadSceneMode.Single);
    }

    public void ClearCache() {
        // This only sets the flag; Start performs the clear on the next launch, and the restart
        // message is shown in the meantime.
        preferenceStore.clearCache = true;
        EnterRestartScreen();
    }

    void LoginWithRetry()
    {
        Logging.Log("{0}: Logging in...", Logging.GetLogPrefix(this));

        KrakenAnswers.Instance.StartLogin("login");

        SharedAuthManager.Login<LoginPacket>(packet =>
        {
            // Success resets the back-off, so retries after a later failure begin from its initial
            // delay again.
            loginBackOff.Reset();

            BaseApplication.Instance.remoteClient.forceResponseLogLocation = null;

            // A missing access token is reported to analytics as not continuing, but the packet is
            // still processed either way.
            bool shouldContinueDownload = !String.IsNullOrEmpty(packet.accessToken);
            KrakenAnswers.Instance.EndLogin("login", true, shouldContinueDownload);

            // The coroutine defers processing by one frame instead of running it inside the login
            // callback.
            StartCoroutine(ProcessLoginPacketCoroutine(packet));
        },
        (data, message) =>
        {

            BaseApplication.Instance.remoteClient.forceResponseLogLocation = null;

            KrakenAnswers.Instance.EndLogin("login", false);

            Logging.LogError("Error when logging in: {0}", message);
            // Strips a trailing "Please try again" and the punctuation around it before appending
            // "retrying". For example, "Server unavailable. Please try again." becomes "Server
            // unavailable, retrying...".
            message = System.Text.RegularExpressions.Regex.Replace(message, "[^\\w]*\\s*Please try again[^\\w]*$", string.Empty);
            downloadText.text = string.Format(new LocalizedString("{0}, retrying..."), message);
            loginBackOff.MoveNext();
            // The retry is invoked by method name, so renaming LoginWithRetry breaks it.
            Invoke("LoginWithRetry", loginBackOff.Current);
        });
    }

    public IEnumerator ProcessLoginPacketCoroutine(LoginPacket packet)
    {
        yield return null;
        ProcessLoginPacket(packet);
    }

    public void ProcessLoginPacket(LoginPacket packet)
    {
        Logging.Log("{0}: Processing login response (user_id={1})...", Logging.GetLogPrefix(this), packet.user == null ? 0 : packet.user.userId);
        bool isContinuing = authStore.ProcessLoginPacket(packet);

        // When the auth store returns false, an account is created, and if the packet carries a
        // startup notice, creation waits until the notice is acknowledged.
        if (!isContinuing) {
            if (packet.startupNotice != null) {
                EnterStartupNoticeScreen(packet.startupNotice, () => {
                    BeginAccountCreation();
                });
            } else {
                BeginAccountCreation();
            }
        } else {
            // Login resumed with an existing user on the server
            KrakenApplication.Instance.StartSubscription();

            // A null or empty tip list leaves the cached tips unchanged.
            loadingTipsController.UpdateLoadingTips(packet.loadingTips);

            if (packet.startupNotice != null) {
                EnterStartupNoticeScreen(packet.startupNotice, () =>
                {
                    EnterAssetDownloadScreen(packet.gameState);
                });
            } else {
                EnterAssetDownloadScreen(packet.gameState);
            }

            // These run immediately, even while a startup notice is still holding back the
            // download screen.
            GameStateObserver.OnGameStateUpdate(packet.gameState);
            KrakenApplication.Instance.OnLogin();

        }

        // Cleared on both paths once the packet has been handled.
        BaseAuthStore.overrideLogin = null;
    }

    void UpdateStatus(AssetDownloadStatus status) {
        downloadText.text = loginStrings.GetMessage(status);
        // The progress text and bar change only when the status carries download data; the message
        // text updates on every call.
        if (status.download != null) {
            var progress = status.download.progress;
            downloadProgressText.text = KrakenUtility.FormatPercentage(progress);
            downloadProgressBar.SetProgress(progress);
        }
    }

    List<string> GetUserRequiredAssetBundles(GameState gameState) {
        return new List<string>();
    }
}
