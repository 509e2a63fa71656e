/*
 * Analytics sink: set a user id and user properties, then log named events and typed milestones
 * such as screens, level-ups, purchases, tutorial steps and achievements. Each logging method
 * takes an optional parameter dictionary that defaults to null.
 */
using System.Collections.Generic;

namespace JALMELIO
{
	public interface IBaseAnalyticsService
	{
		void SetUserId(int userId);

		void SetUserProperty(string propertyName, string propertyValue);

		void LogEvent(string eventName, Dictionary<string, object> parameters = null);

		void LogError(string errorKey, Dictionary<string, object> additionalParameters = null);

		void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null);

		void LogJoinGroup(string groupId, Dictionary<string, object> additionalParameters = null);

		void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null);

		void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null);

		/// <summary>
		/// Both transactionId and additionalParameters default to null, so a caller can pass only
		/// the product, amount and currency.
		/// </summary>
		void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null);

		void LogTutorialBegin(Dictionary<string, object> additionalParameters = null);

		void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null);

		void LogTutorialComplete(Dictionary<string, object> additionalParameters = null);

		void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null);
	}
}
