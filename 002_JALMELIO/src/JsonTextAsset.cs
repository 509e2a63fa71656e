/*
 * Holds a TextAsset in a ScriptableObject and parses its text as JSON with Json.NET; the private
 * setter leaves CreateInstance to assign it.
 */
using Newtonsoft.Json;
using UnityEngine;

public class JsonTextAsset : ScriptableObject
{
	// Properties
	public TextAsset textAsset {
		get;
		private set;
	}

	// Methods
	public T Deserialize<T> ()
	{
		return Newtonsoft.Json.JsonConvert.DeserializeObject<T> (textAsset.text);
	}

	// Static Methods
	public static JsonTextAsset CreateInstance (TextAsset textAsset)
	{
		JsonTextAsset result = ScriptableObject.CreateInstance<JsonTextAsset> ();
		result.textAsset = textAsset;
		return result;
	}
}
