/*
 * Sets up Google Play Games with the default client configuration when the object starts. Verbose
 * plugin logging is on only in debug builds. It then tries a silent sign-in unless a silent
 * sign-in has failed before. A failure is stored in PreferenceStore, so later launches skip the
 * silent attempt entirely.
 */
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine;
using JALMELIO.Utility;

/// <summary>
/// Google Play controller initialization
/// </summary>
public class GooglePlayInitController : MonoBehaviour
{
    private static System.Action<bool, string> authenticationCallback;

    void Start()
    {
        PlayGamesClientConfiguration config = PlayGamesClientConfiguration.DefaultConfiguration;

        PlayGamesPlatform.InitializeInstance(config);
        PlayGamesPlatform.DebugLogEnabled = Debug.isDebugBuild;

        // Try to run silent login if we haven't declined it before
        if (!PreferenceStore.Instance.googlePlaySilentAuthDeclined)
        {
            PlayGamesPlatform.Instance.Authenticate(new System.Action<bool, string>((bool success,string error) => {
                Logging.Log("Google Play Services silent login result: {0} {1}", success, error);
                if (!success)
                {
                    // Persisting the decline means this Start never attempts silent authentication
                    // again.
                    PreferenceStore.Instance.googlePlaySilentAuthDeclined = true;
                }
            }), true);
        }        
    }
}
