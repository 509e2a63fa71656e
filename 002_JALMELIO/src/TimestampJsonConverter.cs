/*
 * Json.NET converter that writes DateTime values as numeric timestamps through BaseUtility and
 * reads numbers back into DateTime or DateTime?.
 */
using System;
using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Utilities;

public class TimestampJsonConverter : JsonConverter
{
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Assumes value is a DateTime; any other type fails the cast.
        DateTime dtValue = (DateTime)value;
        writer.WriteValue(BaseUtility.DatetimeToTimestamp(dtValue));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // For a nullable target, t is the underlying DateTime type.
        bool nullable = ReflectionUtils.IsNullableType(objectType);
        Type t = (nullable)
            ? Nullable.GetUnderlyingType(objectType)
            : objectType;

        // A JSON null is accepted only for DateTime?, which returns null. For a plain DateTime it
        // throws.
        if (reader.TokenType == JsonToken.Null)
        {
            if (!ReflectionUtils.IsNullableType(objectType))
            {
                throw new Exception(StringUtils.FormatWith("Cannot convert null value to {0}.", CultureInfo.InvariantCulture, objectType));
            }

            return null;
        }
        else if (reader.TokenType != JsonToken.Float && reader.TokenType != JsonToken.Integer)
        {
            throw new Exception(StringUtils.FormatWith("Unexpected token parsing date. Expected number, got {0}.", CultureInfo.InvariantCulture, reader.TokenType));
        }
        else
        {
            // Integer and float tokens both pass through double before
            // BaseUtility.TimestampToDateTime.
            double ts = Convert.ToDouble(reader.Value);
            return BaseUtility.TimestampToDateTime(ts);
        }
    }

    /// <summary>
    /// Limits the converter to DateTime and DateTime? targets.
    /// </summary>
    public override bool CanConvert(Type objectType)
    {
        if (objectType == typeof(DateTime) || objectType == typeof(DateTime?))
        {
            return true;
        }

        return false;
    }
}
