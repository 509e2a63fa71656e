// Stand-in for the AppsFlyer Unity plugin: keeps the keys it is set up with and starts tracking; there is no
// AppsFlyer service here, so nothing is sent.
using UnityEngine;

public static class AppsFlyer
{
    public static string AppsFlyerKey { get; private set; }

    public static string AppId { get; private set; }

    public static bool IsTracking { get; private set; }

    public static void setAppsFlyerKey(string key)
    {
        AppsFlyerKey = key;
    }

    public static void setAppID(string appleAppId)
    {
        AppId = appleAppId;
    }

    public static void init(string devKey)
    {
        AppsFlyerKey = devKey;
        IsTracking = !string.IsNullOrEmpty(devKey);
        Debug.Log("AppsFlyer: " + (IsTracking ? "tracking started for app " + AppId : "no dev key, tracking not started"));
    }
}
