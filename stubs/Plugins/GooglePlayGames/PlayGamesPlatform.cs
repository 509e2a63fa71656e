// Stand-in for Google Play Games plugin for Unity (GooglePlayGames): initialising works; signing in answers
// "not signed in" (silently) or "cancelled", so no player is ever authenticated here.
using System;
using GooglePlayGames.BasicApi;
using UnityEngine;

namespace GooglePlayGames.BasicApi
{
    public struct PlayGamesClientConfiguration
    {
        public static readonly PlayGamesClientConfiguration DefaultConfiguration = new PlayGamesClientConfiguration();
    }
}

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        private static PlayGamesPlatform instance;

        private bool authenticated;

        public static bool DebugLogEnabled { get; set; }

        public static PlayGamesPlatform Instance
        {
            get
            {
                if (instance == null)
                {
                    InitializeInstance(PlayGamesClientConfiguration.DefaultConfiguration);
                }
                return instance;
            }
        }

        public static void InitializeInstance(PlayGamesClientConfiguration configuration)
        {
            instance = new PlayGamesPlatform();
        }

        public void Authenticate(Action<bool> callback)
        {
            Authenticate((success, error) => callback(success), false);
        }

        /// <summary>A silent sign-in finds no signed-in player; an interactive one is cancelled.</summary>
        public void Authenticate(Action<bool, string> callback, bool silent = false)
        {
            authenticated = false;
            string error = silent ? "Not signed in" : "Cancelled";
            if (DebugLogEnabled)
            {
                Debug.Log("Play Games sign-in (" + (silent ? "silent" : "interactive") + "): " + error);
            }
            if (callback != null)
            {
                callback(false, error);
            }
        }

        public bool IsAuthenticated()
        {
            return authenticated;
        }

        // Without a signed-in player the plugin has no codes, tokens or names: null, "0" and "" are its answers.
        public string GetServerAuthCode()
        {
            return null;
        }

        public string GetIdToken()
        {
            return null;
        }

        public string GetUserId()
        {
            return "0";
        }

        public string GetUserDisplayName()
        {
            return string.Empty;
        }

        public void SignOut()
        {
            authenticated = false;
        }
    }
}
