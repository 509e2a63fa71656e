#region Using Directives

using System.Collections.Generic;
using System.Text;
using JALMELIO;

#endregion

public class KrakenMetricsService : BaseManager, IBaseAnalyticsService
{
    public const string SERVICE_NAME = "KrakenMetrics";

    #region IBaseAnalyticsService Implementation
    public void LogEvent(string eventName, Dictionary<string, object> parameters = null)
    {
        if (parameters == null)
        {
            parameters = new Dictionary<string,object>();
        }

        var metricsKey = new StringBuilder();
        metricsKey.Append(eventName);
        foreach (var keyValuePair in parameters)
        {
            metricsKey.AppendFormat("__{0}_{1}", keyValuePair.Key, keyValuePair.Value != null ? keyValuePair.Value.ToString() : "null");
        }

        SendMetricsKey(metricsKey.ToString());
    }

    public void LogError(string errorKey, Dictionary<string, object> additionalParameters = null)
    {
        if (ConfigStore.Instance != null && ConfigStore.Instance.DeviceConfig != null && ConfigStore.Instance.DeviceConfig.IsMetricsErrorKeyValid(errorKey))
        {
            errorKey = "Error_" + errorKey;
            LogEvent(errorKey, additionalParameters);
        }
    }
    #endregion

    protected void SendMetricsKey(string key)
    {
        var parameters = new Dictionary<string, object>
        {
            {"key", key}
        };

        var relativePath = "game/metrics/web/event";
        #if UNITY_WEBPLAYER || UNITY_STANDALONE_WIN
            relativePath = "game/metrics/web/event";
        #else
            relativePath = "game/metrics/android/event/";
        #endif

        // Application.Instance is live
        if (BaseApplication.Instance != null && BaseApplication.Instance.remoteClient != null)
        {
            BaseApplication.Instance.remoteClient.PerformRemoteCall(relativePath, parameters, null, null, true, false);
        }
    }

    public void SetUserId(int userId)
    {
    }

    public void SetUserProperty(string propertyName, string propertyValue)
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
