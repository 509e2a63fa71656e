/*
 * Adapts typed callbacks to the JObject callbacks that PerformRemoteCall accepts. Each Wrap
 * returns null for a null callback; otherwise it returns a lambda that converts the JSON with
 * ToObject before invoking, and passes default(T) when the data is null.
 */
using Newtonsoft.Json.Linq;

namespace JALMELIO {
	public class BaseManager {
		protected static RemoteSuccessCallback<JObject> Wrap<T>(RemoteSuccessCallback<T> callback) {
			if (callback == null) {
				return null;
			}
			
			return (JObject data) => {
				callback.Invoke(BaseManager.Convert<T>(data));
			};
		}
		
		protected static RemoteFailureCallback<JObject> Wrap<T>(RemoteFailureCallback<T> callback) {
			if (callback == null) {
				return null;
			}
			
			return (JObject data, string message) => {
				callback.Invoke(BaseManager.Convert<T>(data), message);
			};
		}
		
		private static T Convert<T>(JObject data) {
			if (data == null) {
				return default(T);
			}
			
			return data.ToObject<T>();
		}
	}
}
