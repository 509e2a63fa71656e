using System.IO;
using Newtonsoft.Json;

public static class StreamingAssetsUtility
{
	/// <summary>
	/// Reads a JSON file shipped in the streaming assets; null (default) when there is none. A
	/// file that is not valid JSON throws JsonReaderException.
	/// </summary>
	public static T GetJsonStreamingAsset<T>(string path)
	{
		if (!File.Exists(path))
		{
			return default(T);
		}
		return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSerializationUtility.SerializerSettings);
	}
}
