/*
 * Sets up the AppsFlyer SDK when constructed and otherwise meets the analytics service interface
 * with empty members. User ids, properties, events, errors and purchases routed to this service
 * are dropped.
 */
#region Using Directives

using System.Collections.Generic;
using JALMELIO;

#endregion

public class AppsFlyerAnalyticsService : IBaseAnalyticsService
{
    /// <summary>
    /// Matches the name AnalyticsManager.Initialize uses when it registers this service.
    /// </summary>
    public const string SERVICE_NAME = "AppsFlyerAnalytics"; 

    /// <summary>
    /// Each new instance repeats the SDK setup. AnalyticsManager.Initialize creates one when it
    /// registers services.
    /// </summary>
    public AppsFlyerAnalyticsService()
    {
        InitializeAppsFlyer();
    }

    /// <summary>
    /// These are static SDK calls, so the settings they make are not tied to this instance.
    /// </summary>
    private void InitializeAppsFlyer()
    {
        AppsFlyer.setAppsFlyerKey("YOUR_APPSFLYER_DEV_KEY");
        AppsFlyer.setAppID("YOUR_APP_ID");
        AppsFlyer.init("YOUR_APPSFLYER_DEV_KEY");
    }

    /// <summary>
    /// Left empty, so the user id is never passed to AppsFlyer.
    /// </summary>
    public void SetUserId(int userId)
    {
    }

    public void SetUserProperty(string propertyName, string propertyValue)
    {
    }

    public void LogEvent(string eventName, Dictionary<string, object> parameters = null)
    {
    }

    public void LogError(string errorKey, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogJoinGroup(string groupId, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogTutorialBegin(Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogTutorialComplete(Dictionary<string, object> additionalParameters = null)
    {
    }

    public void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null)
    {
    }
}
