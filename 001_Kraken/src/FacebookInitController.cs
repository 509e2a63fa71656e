/*
 * Initializes the Facebook SDK when the object wakes and again each time the application resumes,
 * and reports an app activation every time. When the SDK is not yet initialized, the activation is
 * sent from the init callback after a successful init. Otherwise it is sent at once.
 */
using UnityEngine;
using JALMELIO.Utility;
using Facebook.Unity;

/// <summary>
/// Facebook controller initialization
/// </summary>
public class FacebookInitController : MonoBehaviour
{
    void Awake()
    {
        InitializeAndReportActivate();
        // Keeps this object alive across scene loads so that the pause handler keeps receiving
        // resume events.
        DontDestroyOnLoad(gameObject);
    }

    void OnApplicationPause(bool isPaused)
    {
        // A false isPaused means the app is coming back to the foreground, so each resume repeats
        // the init-or-activate step.
        if (!isPaused)
        {
            InitializeAndReportActivate();
        }
    }

    private void InitializeAndReportActivate()
    {
        if (!FB.IsInitialized)
        {
            FB.Init(OnFacebookInitialized, OnHideUnity);
        }
        else
        {
            FB.ActivateApp();
        }
    }

    private void OnFacebookInitialized()
    {
        // Turns off Unity's JNI helper debug logging after the SDK init callback.
        AndroidJNIHelper.debug = false;

        if (FB.IsInitialized)
        {
            FB.ActivateApp();
        }
        else
        {
            Logging.LogError(Logging.GetLogPrefix(this) + ": Failed to Initialize the Facebook SDK");
        }
    }

    private void OnHideUnity(bool isGameShown)
    {
        Logging.LogWarning(Logging.GetLogPrefix(this) + ": OnHideUnity " + isGameShown);
    }

}
