/*
 * Runs a settings dialog. Setup copies stored preferences, config flags and version details into
 * the UI, and the handler methods write user changes back to the preference store or call
 * services. OnPush subscribes to push registration updates and OnPop unsubscribes, so the
 * notification toggle is refreshed only while the dialog is pushed. The cache, tech tree and reset
 * actions each set a preference flag or reset data, show a result text and restart the
 * application.
 */
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class SettingsDialogController : KrakenDialogController
{
	[Header("Community")]
	public Button forumButton;

	[Header("Volume")]
	public Slider masterVolumeSlider;

	public Slider musicVolumeSlider;

	[Header("Display")]
	public ToggleController screenTimeoutToggle;

	public GameObject screenTimeoutContainer;

	[Header("Notification")]
	public ToggleController notificationToggle;

	[Header("Debug")]
	public GameObject debugButtonsContainer;

	public TMPro.TMP_Text versionText;

	public TMPro.TMP_Text resultText;

	/// <summary>
	/// True only while the code itself sets the notification toggle, so OnNotificationToggled can
	/// skip SetEnabled for those changes.
	/// </summary>
	private bool isNotificationStateUpdating = false;
	
	public override void Setup (params object[] args)
	{
		forumButton.gameObject.SetActive (ConfigStore.Instance.forumEnabled);

		masterVolumeSlider.value = PreferenceStore.Instance.masterVolumeAmount;
		musicVolumeSlider.value = PreferenceStore.Instance.musicVolumeAmount;

		screenTimeoutToggle.isOn = PreferenceStore.Instance.screenTimeout;

		// Reuses the registration handler to give the notification toggle its starting state.
		OnPushNotificationRegistrationUpdated ();

		// Suffix for the build line. It stays empty unless the utility check returns true.
		var testFlight = string.Empty;
		if (JALMELIO.Utility.TestFlight.IsTestFlight ()) {
			testFlight = " (TestFlight)";
		}
		versionText.text = string.Format (
			"Version: {0}\nBuild: {1}{2}\nAssets: {3}\nTechTree: {4}", 
			KrakenApplication.Instance.ClientVersion,
			"bdb9621c11c72af3b840eabebd8485a55dda02e6",
			testFlight,
			AssetConfig.instance.ASSET_BUNDLE_VERSION,
			TechTreeStore.Instance.techTree.version
		);

		debugButtonsContainer.SetActive (KrakenConfig.Instance.serverConfiguration.enableDebugButtons);

		resultText.gameObject.SetActive (false);
    }

	public override void OnPush ()
	{
		base.OnPush ();

		PushNotificationService.OnRegistrationUpdated += OnPushNotificationRegistrationUpdated;

		// The server registration is checked only when notifications are enabled on the platform.
		if (PushNotificationService.IsEnabled ()) {
			PushNotificationService.CheckServerRegistration ();
		}
	}

	public override void OnPop ()
	{
		base.OnPop ();

		// Mirrors the subscription in OnPush. Without it, the event would keep a reference to this
		// controller and call its handler after the dialog is popped.
		PushNotificationService.OnRegistrationUpdated -= OnPushNotificationRegistrationUpdated;
	}

	private void OnPushNotificationRegistrationUpdated ()
	{
		var isRegisteredWithPlatform = PushNotificationService.IsEnabled ();
		var isRegisteredWithServer = PushNotificationService.IsServerRegistered ();

		isNotificationStateUpdating = true;
		// An unknown (null) server state counts as registered. Platform enabled with null or true
		// gives on, platform enabled with false gives off, and platform disabled always gives off.
		notificationToggle.isOn = isRegisteredWithPlatform && (!isRegisteredWithServer.HasValue || isRegisteredWithServer.Value);
		isNotificationStateUpdating = false;
	}

	public void OnMasterVolumeAmountChanged(float value)
	{
		PreferenceStore.Instance.masterVolumeAmount = value;
	}

	public void OnMusicVolumeAmountChanged(float value)
	{
		PreferenceStore.Instance.musicVolumeAmount = value;
	}

	public void OnScreenTimeoutToggled(bool value)
	{
		PreferenceStore.Instance.screenTimeout = value;
	}

	public void OnNotificationToggled(bool value)
	{
		// Ignores toggle events raised while the registration handler sets isOn. Otherwise the
		// displayed state would be written back through SetEnabled.
		if (!isNotificationStateUpdating) {
			PushNotificationService.SetEnabled (value);
		}
	}

	public void OnHelpButtonClicked ()
	{
		// A server config flag chooses between the help manager and a compose modal.
		if (KrakenConfig.Instance.serverConfiguration.HelpfishEnabled) {
			HelpfishManager.Instance.Open ();
		} else {
			KrakenScreenController.Instance.ShowModal<InboxComposeModalController> ("Northwind Studio");
		}
	}

	public void OnForumButtonClicked ()
	{
		ForumService.ForumLink ();
	}

	public void OnURLClicked(string url)
	{
		Application.OpenURL (url);
	}

	public void OnLanguageCodeClicked(string languageCode)
	{
		KrakenScreenController.Instance.ShowConfirmationModal((LocalizedString)"Switch language?", string.Format((LocalizedString)"Are you sure you want to switch to {0}?", LocalizationService.GetLanguageName(languageCode)), null, delegate
		{

			bool success = LocalizationService.SetLanguageCode(languageCode);
			// ClearCache, which restarts the application, runs only when the language code is
			// accepted. Otherwise an alert is shown.
			if(success){
				ClearCache();
			}else{
				KrakenScreenController.Instance.ShowAlertModal((LocalizedString)"Whoops!", (LocalizedString)"This language is unsupported.", null, null, (LocalizedString)"OK");
			}

		});
	}

	public void ResetUser()
	{
		// Both nested confirmations must be accepted before the reset request is sent.
		KrakenScreenController.Instance.ShowConfirmationModal((LocalizedString)"Reset?", (LocalizedString)"Are you sure you want to reset your account?", null, delegate
		{
			KrakenScreenController.Instance.ShowConfirmationModal((LocalizedString)"Last chance...", (LocalizedString)"There's absolutely no way to undo this. Are you sure?", null, delegate
			{
				AdminManager.ResetUser(delegate(Newtonsoft.Json.Linq.JObject data)
					{
						UnfoldingStore.Instance.ResetUnfoldings();

						// In debug builds a reset also flags the cache for clearing before the
						// restart.
						if (Debug.isDebugBuild) {
							PreferenceStore.Instance.clearCache = true;
						}
						
						// The result text is shown only when the field is assigned, because this
						// callback runs after a server round trip.
						if (resultText != null) {
							resultText.gameObject.SetActive(true);
							resultText.text = (LocalizedString)"Done!";
						}

						KrakenApplication.Instance.Restart();

					}, KrakenUtility.GetDefaultFailureCallback());
			});
		});
	}

	public void ClearCache()
	{
		// The flag is stored before Restart, so it is already in the preference store when the
		// application starts again.
		PreferenceStore.Instance.clearCache = true;
		resultText.gameObject.SetActive(true);
		resultText.text = (LocalizedString)"Done!";

		KrakenApplication.Instance.Restart();
	}

	public void ClearTechTree()
	{
		// Works like ClearCache but flags the tech tree instead.
		PreferenceStore.Instance.clearTechTree = true;
		resultText.gameObject.SetActive(true);
		resultText.text = (LocalizedString)"Done!";

		KrakenApplication.Instance.Restart();
	}

	public void ShowLog()
	{
		var debugOverlay = DebugOverlayController.Instance;
		if (debugOverlay != null) {
			// Flips the overlay's current active state. The reporter below is shown either way.
			debugOverlay.SetEnabled (!debugOverlay.gameObject.activeSelf);
		}
		var reporter = Reporter.Instance;
		reporter.doShow ();
	}

	public void Crash()
	{
		Fabric.Crashlytics.Crashlytics.Crash ();
	}
}
