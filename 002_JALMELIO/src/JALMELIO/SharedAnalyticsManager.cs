/*
 * Fans analytics calls out to every registered analytics service through a replaceable delegate.
 * Each static entry point forwards to del inside a try/catch, so an exception from the delegate or
 * from any service is logged instead of reaching the caller. The delegate first writes a debug
 * line and then calls the same method on each service in the static services map. Services are
 * added and removed by name. Constructing an instance hooks the remote client's user responses, so
 * the user id is pushed to every service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JALMELIO.Utility;

namespace JALMELIO {

	public class SharedAnalyticsManager {
		/// <summary>
		/// Default delegate that reads the outer class's static services map directly; its methods
		/// are virtual, so a subclass assigned to del can override how each call is forwarded.
		/// </summary>
		public class BaseAnalyticsDelegate {
			/// <summary>
			/// Filled on the first debug log from Logging.GetLogPrefix and reused afterwards; it
			/// stays null in non-debug builds because LogDebug never reaches the assignment there.
			/// </summary>
			protected string logPrefix;

			// Users
			public virtual void SetUserId(int userId) {
				LogDebug("SetUserId", null, userId);
				
				// Services must not register or unregister services from inside these calls, since
				// changing the dictionary while enumerating its values throws; the static wrapper
				// would then log the exception and the remaining services would miss the call.
				foreach (var service in services.Values) {
					service.SetUserId(userId);
				}
			}
			
			public virtual void SetUserProperty(string propertyName, string propertyValue) {
				LogDebug("SetUserProperty", null, propertyName, propertyValue);
				
				foreach (var service in services.Values) {
					service.SetUserProperty(propertyName, propertyValue);
				}
			}
			
			// Events
			public virtual void LogEvent(string eventName, Dictionary<string, object> parameters = null) {
				LogDebug("Event", parameters, eventName);
				
				// The catch sits in the static wrapper outside this loop, so an exception in one
				// service ends the loop and services later in the enumeration do not receive the
				// event.
				foreach (var service in services.Values) {
					service.LogEvent(eventName, parameters);
				}
			}
			
			public virtual void LogError(string errorKey, Dictionary<string, object> additionalParameters = null) {
				LogDebug("Error", additionalParameters, errorKey);
				
				foreach (var service in services.Values) {
					service.LogError(errorKey, additionalParameters);
				}
			}
			
			public virtual void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null) {
				LogDebug("Screen", additionalParameters, screenName);
				
				foreach (var service in services.Values) {
					service.LogScreen(screenName, additionalParameters);
				}
			}
			
			public virtual void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null) {
				LogDebug("LevelUp", additionalParameters, newLevel);
				
				foreach (var service in services.Values) {
					service.LogLevelUp(newLevel, additionalParameters);
				}
			}
			
			public virtual void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null) {
				LogDebug("PresentOffer", additionalParameters, itemId);
				
				foreach (var service in services.Values) {
					service.LogPresentOffer(itemId, additionalParameters);
				}
			}
			
			public virtual void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null) {
				// The debug args list the positional values in order, so a missing transactionId
				// shows as null in the logged line.
				LogDebug("Purchase", additionalParameters, productId, amount, currencyCode, transactionId);
				
				foreach (var service in services.Values) {
					service.LogPurchase(productId, amount, currencyCode, transactionId, additionalParameters);
				}
			}
			
			public virtual void LogTutorialBegin(Dictionary<string, object> additionalParameters = null) {
				// With no positional args, args is an empty array and the args part of the debug
				// line is empty.
				LogDebug("TutorialBegin", additionalParameters);
				
				foreach (var service in services.Values) {
					service.LogTutorialBegin(additionalParameters);
				}
			}
			
			public virtual void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null) {
				LogDebug("TutorialStage", additionalParameters, stageId);
				
				foreach (var service in services.Values) {
					service.LogTutorialStage(stageId, additionalParameters);
				}
			}
			
			public virtual void LogTutorialComplete(Dictionary<string, object> additionalParameters = null) {
				LogDebug("TutorialComplete", additionalParameters);
				
				foreach (var service in services.Values) {
					service.LogTutorialComplete(additionalParameters);
				}
			}
			
			public virtual void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null) {
				LogDebug("UnlockedAchievement", additionalParameters, achievementId);
				
				foreach (var service in services.Values) {
					service.LogUnlockedAchievement(achievementId, additionalParameters);
				}
			}

			/// <summary>
			/// Logs only in debug builds. Args are joined by commas with null shown as null, and
			/// parameters are rendered by BaseUtility.DictToString, or left empty when null.
			/// Example: LogEvent("open") logs the prefix followed by ": Analytics logging type:
			/// Event args: open parameters: " with nothing after it.
			/// </summary>
			protected void LogDebug(string name, Dictionary<string, object> parameters, params object[] args) {
				if (Debug.isDebugBuild) {
					if (logPrefix == null) {
						logPrefix = Logging.GetLogPrefix(this);
					}
					
					string argsStr = string.Join(",", args.Select(arg => arg != null ? arg.ToString() : "null").ToArray());
					string parametersStr = parameters != null ? BaseUtility.DictToString(parameters) : string.Empty;
					
					Logging.Log(string.Format("{0}: Analytics logging type: {1} args: {2} parameters: {3}", logPrefix, name, argsStr, parametersStr));
				}
			}
		}

		/// <summary>
		/// Read at call time by every static entry point, so assigning a subclass reroutes all
		/// later calls.
		/// </summary>
		public static BaseAnalyticsDelegate del = new BaseAnalyticsDelegate();

		/// <summary>
		/// Static and shared by all instances and the nested delegate, keyed by service name;
		/// Dictionary enumeration order is not defined, so no service is guaranteed to be called
		/// first.
		/// </summary>
		protected static Dictionary<string, IBaseAnalyticsService> services = new Dictionary<string, IBaseAnalyticsService>();

		/// <summary>
		/// Requires BaseApplication.Instance and its remoteClient to exist at construction. The
		/// hook fires with the GameUser parsed from a "user" response, and the id goes through the
		/// static SetUserId, reaching whatever services are registered at that moment.
		/// </summary>
		public SharedAnalyticsManager() {
			// Auto inject the melrelix user id into analytics services
			BaseApplication.Instance.remoteClient.AddResponseHook<GameUser>("user", this, (GameUser user) => {
				SetUserId(user.userId);
			});
		}

		public static void RegisterService(string name, IBaseAnalyticsService service) {
			// Indexer assignment, so registering a second service under an existing name replaces
			// the first instead of throwing as Add would.
			services[name] = service;
		}

		public static void UnregisterService(string name) {
			// Removing a name that is not registered does nothing, since Dictionary.Remove just
			// returns false.
			services.Remove(name);
		}

		public static void SetUserId(int userId) {
			// The try covers the delegate and all services, so analytics never throws into game
			// code; the user id is included in the logged exception.
			try {
				del.SetUserId(userId);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception setting user id {0}", userId);
			}
		}
		
		public static void SetUserProperty(string propertyName, string propertyValue) {
			try {
				del.SetUserProperty(propertyName, propertyValue);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception setting user property {0} {1}", propertyName, propertyValue);
			}
		}

		public static void LogEvent(string eventName, Dictionary<string, object> parameters = null) {
			try {
				del.LogEvent(eventName, parameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging event {0}", eventName);
			}
		}

		public static void LogError(string errorKey, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogError(errorKey, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging event {0}", errorKey);
			}
		}

		public static void LogScreen(string screenName, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogScreen(screenName, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging screen event {0}", screenName);
			}
		}

		public static void LogLevelUp(int newLevel, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogLevelUp(newLevel, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging level up event {0}", newLevel);
			}
		}
		
		public static void LogPresentOffer(string itemId, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogPresentOffer(itemId, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging present offer {0}", itemId);
			}
		}
		
		public static void LogPurchase(string productId, float amount, string currencyCode, string transactionId = null, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogPurchase(productId, amount, currencyCode, transactionId, additionalParameters);
			} catch (Exception e) {
				// All purchase fields go into the message so that a failed report can still be
				// matched to its transaction.
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging purchase {0} {1} {2} {3}", productId, amount, currencyCode, transactionId);
			}
		}
		
		public static void LogTutorialBegin(Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogTutorialBegin(additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging tutorial begin");
			}
		}
		
		public static void LogTutorialStage(int stageId, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogTutorialStage(stageId, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging tutorial stage {0}", stageId);
			}
		}
		
		public static void LogTutorialComplete(Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogTutorialComplete(additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging tutorial complete");
			}
		}
		
		public static void LogUnlockedAchievement(string achievementId, Dictionary<string, object> additionalParameters = null) {
			try {
				del.LogUnlockedAchievement(achievementId, additionalParameters);
			} catch (Exception e) {
				Logging.LogException(e, "SharedAnalyticsManager: Exception logging unlock achievement {0}", achievementId);
			}
		}
	}
}
