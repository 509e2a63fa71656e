using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A text shown to the player, marked for translation. It holds the text it is given and reads as
/// that text wherever a string is wanted (and the other way round). In JSON it is a plain string.
/// </summary>
[Serializable]
[JsonConverter(typeof(LocalizedString.Converter))]
public class LocalizedString
{
	[SerializeField]
	private string text;

	public LocalizedString(string text)
	{
		this.text = text;
	}

	public override string ToString()
	{
		return text;
	}

	public static implicit operator string(LocalizedString localizedString)
	{
		return localizedString != null ? localizedString.text : null;
	}

	public static implicit operator LocalizedString(string text)
	{
		return new LocalizedString(text);
	}

	/// <summary>
	/// Reads and writes the text as a JSON string.
	/// </summary>
	public class Converter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(LocalizedString);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			return new LocalizedString(Convert.ToString(reader.Value));
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteValue(((LocalizedString)value).text);
		}
	}
}
