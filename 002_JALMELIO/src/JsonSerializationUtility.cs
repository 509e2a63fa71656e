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
	/// <summary>
	/// Snake_case names for the model classes. A model often pairs a field with a property of the
	/// same name in another case (wsDisconnectTolerance and WsDisconnectTolerance, heroTier and
	/// HeroTier), which come to one JSON name; the field holds the data, so it wins.
	/// </summary>
	private class ServerContractResolver : DefaultContractResolver
	{
		public ServerContractResolver()
		{
			NamingStrategy = new SnakeCaseNamingStrategy();
		}

		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			List<JsonProperty> properties = new List<JsonProperty>();
			foreach (MemberInfo member in GetSerializableMembers(type))
			{
				JsonProperty property = CreateProperty(member, memberSerialization);
				int existing = properties.FindIndex(other => other.PropertyName == property.PropertyName);
				if (existing < 0)
				{
					properties.Add(property);
				}
				else if (Rank(property, member) > Rank(properties[existing], null))
				{
					properties[existing] = property;
				}
			}
			return properties.OrderBy(property => property.Order ?? -1).ToList();
		}

		/// <summary>
		/// A member that is read and written beats an ignored one; a field beats a property; a
		/// writable property beats a read-only one.
		/// </summary>
		private static int Rank(JsonProperty property, MemberInfo member)
		{
			int rank = property.Ignored ? 0 : 4;
			if (member is FieldInfo || (member == null && property.DeclaringType != null && property.DeclaringType.GetField(property.UnderlyingName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null))
			{
				rank += 2;
			}
			if (property.Writable)
			{
				rank += 1;
			}
			return rank;
		}
	}

	public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
	{
		ContractResolver = new ServerContractResolver(),
	};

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
