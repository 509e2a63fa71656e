/*
 * Forwards analytics calls to the Facebook SDK as app events. Most Log methods put their argument
 * into the parameter dictionary under a fixed key and route through LogEvent, which sanitizes the
 * dictionary and catches SDK exceptions. LogPurchase instead sanitizes and calls FB.LogPurchase
 * itself. SetUserId and SetUserProperty have empty bodies.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using JALMELIO;
using JALMELIO.Utility;
using Facebook.Unity;

#endregion

public class FacebookAnalyticsService : IBaseAnalyticsService
{
    public const string SERVICE_NAME = "FacebookAnalytics";
    /// <summary>
    /// Applied to each value after ToString, so a number or object is measured by its string form.
    /// </summary>
    public const int MAX_PARAMETER_VALUE_LENGTH = 100;

    #region IBaseAnalyticsService Implementation

    public void SetUserId(int userId)
    {
    }

    public void SetUserProperty(string propertyName, string propertyValue)
    {
    }

    public void LogEvent(string eventName, Dictionary<string, object> parameters = null)
    {
        // The sanitized dictionary is the caller's own instance, modified in place, or null when
        // none was passed.
        parameters = SanitizeParameters(parameters);

        try
        {
            FB.LogAppEvent(eventName, null, parameters);
        }
        catch (Exception e)
        {
            // A failing SDK call is only logged locally with the event name and parameters, and
            // the exception does not reach the caller.
            Logging.LogError("{0}: Exception logging event to Facebook: {1}\nEvent: {2} Params: {3}", Logging.GetLogPrefix(this), e.ToString(), eventName, BaseUtility.DictToString(parameters));
        }
    }

    public void LogError(string errorKey, Dictionary<string, object> additionalParameters = null)
    {
        // For example, errorKey "Timeout" is sent as the event "Error_Timeout".
        errorKey = "Error_" + errorKey;
        LogEvent(errorKey, additionalParameters);
    }

    public void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null)
    {
        // When the caller passes a dictionary, ScreenName is written into that same instance and
        // replaces any existing entry.
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters["ScreenName"] = screenName;
        LogEvent("ViewedScreen", analyticsParameters);
    }

    public void LogJoinGroup(string groupId, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters["GroupID"] = groupId;
        LogEvent("JoinGroup", analyticsParameters);
    }

    public void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters[AppEventParameterName.Level] = newLevel;
        LogEvent(AppEventName.AchievedLevel, analyticsParameters);
    }

    public void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters["ItemID"] = itemId;
        LogEvent("PresentOffer", analyticsParameters);
    }

    public void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters["ProductID"] = productId;

        // TransactionID is added only when given. ProductID is always set, and a null ProductID is
        // then removed by SanitizeParameters.
        if (transactionId != null)
        {
            analyticsParameters["TransactionID"] = transactionId;
        }

        // Goes to FB.LogPurchase directly rather than through LogEvent, so the amount and currency
        // reach the SDK's purchase call.
        FB.LogPurchase(amount, currencyCode, SanitizeParameters(analyticsParameters));
    }

    public void LogTutorialBegin(Dictionary<string, object> additionalParameters = null)
    {
        LogEvent("StartedTutorial", additionalParameters);
    }

    public void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters["TutorialStageID"] = stageId;
        LogEvent("CompletedTutorialStage", analyticsParameters);
    }

    public void LogTutorialComplete(Dictionary<string, object> additionalParameters = null)
    {
        LogEvent(AppEventName.CompletedTutorial, additionalParameters);
    }

    public void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null)
    {
        var analyticsParameters = additionalParameters ?? new Dictionary<string, object>();
        analyticsParameters[AppEventParameterName.ContentID] = achievementId;
        LogEvent(AppEventName.UnlockedAchievement, analyticsParameters);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns the same dictionary it received after rewriting it, or returns null unchanged. For
    /// example, {"Level": 5, "Note": null} becomes {"Level": "5"}, and a 150-character string keeps
    /// only its first 100 characters.
    /// </summary>
    private Dictionary<string, object> SanitizeParameters(Dictionary<string, object> parameters)
    {
        if (parameters != null)
        {
            // Gather keys this way to avoid issues with modifying the keyset while iterating
            var keys = new List<string>(parameters.Keys);
            for (var i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                string valueString = null;
                if (parameters[key] != null)
                {
                    valueString = parameters[key].ToString();
                    if (valueString.Length > MAX_PARAMETER_VALUE_LENGTH)
                    {
                        valueString = valueString.Substring(0, MAX_PARAMETER_VALUE_LENGTH);
                    }
                    parameters[key] = valueString;
                }
                else
                {
                    // Null values are removed rather than sent as empty strings.
                    parameters.Remove(key);
                }
            }
        }

        return parameters;
    }

    #endregion
}
