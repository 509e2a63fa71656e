/*
 * Analytics service that reports only tutorial progress, sending a stage number to the server,
 * while every other interface method has an empty body. Tutorial begin reports stage 0, a stage
 * event reports its own id, and completion sends nothing. The additional parameters are ignored by
 * every method.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace JALMELIO {
	public class MelrelixTutorialAnalyticsService : BaseManager, IBaseAnalyticsService {
		public const string SERVICE_NAME = "MelrelixTutorialAnalytics";
		
		public void LogTutorialBegin(Dictionary<string, object> additionalParameters = null) {
			SetTutorialStage(0);
		}
		
		public void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null) {
			SetTutorialStage(stageId);
		}
		
		public void LogTutorialComplete(Dictionary<string, object> additionalParameters = null) {

		}

		/// <summary>
		/// Builds a one-entry request holding the stage number; LogTutorialBegin and
		/// LogTutorialStage both end here.
		/// </summary>
		protected void SetTutorialStage(int tutorialStage) {
			var parameters = new Dictionary<string, object>() { { "tutorial_stage", tutorialStage } };
			// The casts give the null callbacks a concrete type so the call can be resolved; with
			// no callbacks, neither the result nor a failure is observed here, and the fifth
			// argument sits in the same retry position that FeedbackManager passes.
			BaseApplication.Instance.remoteClient.PerformRemoteCall("game/tutorial/set_tutorial_stage/", parameters, (RemoteSuccessCallback<JObject>)null, (RemoteFailureCallback<JObject>)null, true, false, 0);
		}
		
		public void SetUserId(int userId) {}
		public void SetUserProperty(string propertyName, string propertyValue) {}
		public void LogEvent(string eventName, Dictionary<string, object> parameters = null) {}
		public void LogError(string errorKey, Dictionary<string, object> additionalParameters = null) {}
		public void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null) {}
		public void LogJoinGroup(string groupId, Dictionary<string, object> additionalParameters = null) {}
		public void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null) {}
		public void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null) {}
		public void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null) {}
		public void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null) {}
	}
}
