/*
 * Parses a JSON token into T and delivers it to a data callback and an optional post-data callback
 * on the main thread. GetData returns the parsed value boxed as object, and the Do methods cast it
 * back to T, so they must receive a value produced for the same T.
 */
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ResponseHookMeta<T> : IResponseHookMeta
{
	public ResponseHookCallback<T> dataCallback;
	public ResponseHookCallback<T> postDataCallback;

	private JsonConverter converter;

	public ResponseHookMeta(ResponseHookCallback<T> dataCallback, JsonConverter converter = null, ResponseHookCallback<T> postDataCallback = null)
	{
		this.dataCallback = dataCallback;
		this.postDataCallback = postDataCallback;
		this.converter = converter;
	}

	public object GetData(JToken token)
	{
		T parsedObj;

		if (converter == null)
		{
			parsedObj = token.ToObject<T>();
		}
		else
		{
			// A new serializer holding only this converter is built on every call.
			var serializer = new JsonSerializer
			{
				Converters = { converter }
			};

			parsedObj = token.ToObject<T>(serializer);
		}

		return parsedObj;
	}

	public void DoDataCallback(object parsedObj)
	{
		if (dataCallback != null)
		{
			Loom.DispatchToMainThread(() => dataCallback((T) parsedObj));
		}
	}

	public void DoPostDataCallback(object parsedObj)
	{
		if (postDataCallback != null)
		{
			Loom.DispatchToMainThread(() => postDataCallback((T) parsedObj));
		}
	}
}
