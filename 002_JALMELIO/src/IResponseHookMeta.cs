/*
 * Response hook that turns a JToken into an object and receives parsed objects in its data and
 * post-data callbacks.
 */
using Newtonsoft.Json.Linq;

public interface IResponseHookMeta
{
	object GetData(JToken token);

	void DoDataCallback(object parsedObj);

	void DoPostDataCallback(object parsedObj);
}
