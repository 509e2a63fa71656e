using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALMELIO.Prerequisite
{
	/// <summary>
	/// Reads a condition node: one with a "prerequisites" list is a SetPrerequisite, any other a
	/// BasicPrerequisite. Writing uses the node's own fields.
	/// </summary>
	public class BasePrerequisiteConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return typeof(BasePrerequisite).IsAssignableFrom(objectType);
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			JObject jObject = JObject.Load(reader);
			BasePrerequisite prerequisite;
			if (!objectType.IsAbstract)
			{
				prerequisite = (BasePrerequisite)Activator.CreateInstance(objectType);
			}
			else if (jObject["prerequisites"] != null)
			{
				prerequisite = new SetPrerequisite();
			}
			else
			{
				prerequisite = new BasicPrerequisite();
			}
			serializer.Populate(jObject.CreateReader(), prerequisite);
			return prerequisite;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
