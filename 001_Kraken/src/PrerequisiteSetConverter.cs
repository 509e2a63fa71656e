/*
 * Reads a PrerequisiteSet from JSON. A JSON null gives null; otherwise each key of the object is
 * checked against PrerequisiteSet.SUPPORTED_PROPERTIES, any unknown key marks the new set
 * incompatible, and the serializer then fills the fields from the same object. Writing is not
 * supported and throws.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class PrerequisiteSetConverter : JsonConverter
{
	public override bool CanConvert(Type objectType)
	{
		return typeof(PrerequisiteSet).IsAssignableFrom(objectType);
	}

	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		if (reader.TokenType == JsonToken.Null)
		{
			// Loading the null token moves the reader past it before returning.
			JToken.Load(reader);
			return null;
		}
		JObject jObject = JObject.Load(reader);
		PrerequisiteSet prerequisiteSet = new PrerequisiteSet();
		using (IEnumerator<KeyValuePair<string, JToken>> enumerator = jObject.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				KeyValuePair<string, JToken> current = enumerator.Current;
				// An unknown key does not stop reading; the set is still populated but AreMet will
				// return false for it.
				if (!PrerequisiteSet.SUPPORTED_PROPERTIES.Contains(current.Key))
				{
					prerequisiteSet.compatible = false;
				}
			}
		}
		serializer.Populate(jObject.CreateReader(), prerequisiteSet);
		return prerequisiteSet;
	}

	public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
	{
		throw new NotSupportedException();
	}
}
