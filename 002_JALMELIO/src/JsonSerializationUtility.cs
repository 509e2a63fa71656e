using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

/// <summary>
/// JSON as the game's server writes it: C# members in camelCase are snake_case keys in the JSON
/// (gameState is "game_state"); dictionary keys are kept as they are. Also saves and loads small
/// JSON files (caches) by path.
/// </summary>
public static class JsonSerializationUtility
{
	public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
	{
		ContractResolver = new ServerContractResolver
		{
			NamingStrategy = new SnakeCaseNamingStrategy(),
		},
	};

	/// <summary>
	/// The models keep a field and a property over it whose names differ only in case
	/// (isLowMemoryDevice and IsLowMemoryDevice); in snake_case both are one key, and the key is
	/// the field's.
	/// </summary>
	private class ServerContractResolver : DefaultContractResolver
	{
		protected override List<MemberInfo> GetSerializableMembers(Type objectType)
		{
			List<MemberInfo> members = base.GetSerializableMembers(objectType);
			HashSet<string> fieldNames = new HashSet<string>(members.OfType<FieldInfo>().Select(field => NamingStrategy.GetPropertyName(field.Name, false)));
			members.RemoveAll(member => member is PropertyInfo && fieldNames.Contains(NamingStrategy.GetPropertyName(member.Name, false)));
			return members;
		}
	}

	/// <summary>
	/// Makes the snake_case naming the default of every JsonConvert call and of JToken.ToObject,
	/// which is how the remote client and the stores read the server's answers.
	/// </summary>
	public static void UseServerNamingByDefault()
	{
		JsonConvert.DefaultSettings = () => SerializerSettings;
	}

	/// <summary>
	/// Writes the object as JSON to the file, making its folder when needed; a failure is logged.
	/// </summary>
	public static void Save(string path, object value)
	{
		try
		{
			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			File.WriteAllText(path, JsonConvert.SerializeObject(value, SerializerSettings));
		}
		catch (Exception e)
		{
			Logging.LogException(e, "JsonSerializationUtility: could not save {0}: {1}", path, e.Message);
		}
	}

	/// <summary>
	/// The file's JSON as T, or default(T) when the file is missing or cannot be read.
	/// </summary>
	public static T Load<T>(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return default(T);
			}
			return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), SerializerSettings);
		}
		catch (Exception e)
		{
			Logging.LogWarning("JsonSerializationUtility: could not load {0}: {1}", path, e.Message);
			return default(T);
		}
	}
}
