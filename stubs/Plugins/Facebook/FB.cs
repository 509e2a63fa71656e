// Stand-in for the Facebook SDK for Unity (Facebook.Unity): initialising works, app events go to the log,
// a login answers "cancelled" (no one signs in here).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public delegate void HideUnityDelegate(bool isUnityShown);

    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public interface IResult
    {
        string Error { get; }

        bool Cancelled { get; }
    }

    public interface ILoginResult : IResult
    {
        AccessToken AccessToken { get; }
    }

    public class AccessToken
    {
        /// <summary>The token of the signed-in user; null while no one is signed in.</summary>
        public static AccessToken CurrentAccessToken { get; private set; }

        public string TokenString { get; private set; }
    }

    public static class AppEventName
    {
        public const string AchievedLevel = "fb_mobile_level_achieved";
        public const string CompletedTutorial = "fb_mobile_tutorial_completion";
        public const string UnlockedAchievement = "fb_mobile_achievement_unlocked";
    }

    public static class AppEventParameterName
    {
        public const string Level = "fb_level";
        public const string ContentID = "fb_content_id";
    }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn
        {
            // No code here sets CurrentAccessToken, so this is always false in this stub.
            get { return AccessToken.CurrentAccessToken != null; }
        }

        public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null)
        {
            // The callback runs at once, inside Init, and onHideUnity is never called, unlike the
            // SDK, where initialising completes later and onHideUnity runs when Facebook's
            // interface is shown or hidden.
            IsInitialized = true;
            if (onInitComplete != null)
            {
                onInitComplete();
            }
        }

        public static void ActivateApp()
        {
            LogAppEvent("fb_mobile_activate_app");
        }

        /// <summary>The login dialog closes without a login: the result comes on the next frame, cancelled.</summary>
        public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
        {
            CheckInitialized();
            if (callback != null)
            {
                Engine.Post(() => callback(new LoginResult()));
            }
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            CheckInitialized();
            Debug.Log("Facebook app event " + logEvent + (valueToSum.HasValue ? " " + valueToSum.Value : string.Empty) + Describe(parameters));
        }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null)
        {
            CheckInitialized();
            // A null currency stays empty here, unlike the SDK, which uses "USD" for a null or
            // empty currency.
            Debug.Log("Facebook purchase " + logPurchase + " " + currency + Describe(parameters));
        }

        private static void CheckInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("Facebook object is not yet loaded.  Did you call FB.Init()?");
            }
        }

        private static string Describe(Dictionary<string, object> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, object> pair in parameters)
            {
                pairs.Add(pair.Key + "=" + pair.Value);
            }
            return " {" + string.Join(", ", pairs.ToArray()) + "}";
        }

        private sealed class LoginResult : ILoginResult
        {
            public string Error
            {
                get { return null; }
            }

            public bool Cancelled
            {
                get { return true; }
            }

            public AccessToken AccessToken
            {
                get { return null; }
            }
        }
    }
}
