/*
 * A user's state for one conversation, read from JSON by a custom converter. Equality and hashing
 * both forward to the wrapped conversation, so for a Conversation two entries match when their
 * conversation ids match, whatever their own id or completion flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

[JsonConverterAttribute(typeof(UserConversationConverter))]
public class UserConversation : IEquatable<UserConversation>
{
    public int id;
    public bool complete;
    public BaseConversation conversation; // Likely an instance of Conversation, but might not exactly be, especially as server-side feature evolve

    public override int GetHashCode()
    {
        // conversation must be non-null here and in both Equals overloads.
        return conversation.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        UserConversation user = obj as UserConversation;
        if (user == null)
        {
            return false;
        }

        return conversation.Equals(user.conversation);
    }

    public bool Equals(UserConversation p)
    {
        if (p == null)
        {
            return false;
        }

        return conversation.Equals(p.conversation);
    }

    public Conversation ConcreteConversation
    {
        // Null when the wrapped conversation is some other BaseConversation subtype.
        get { return conversation as Conversation; }
    }
}

public class UserConversationConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(UserConversation).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                    JsonSerializer serializer)
    {
        JObject jsonObject = JObject.Load(reader);

        // The conversation is always deserialized as Conversation, whatever subtype the payload
        // describes.
        return new UserConversation()
        {
            id = jsonObject["id"].Value<int>(),
            complete = jsonObject["complete"].Value<bool>(),
            conversation = jsonObject["conversation"].ToObject<Conversation>()
        };
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // Only reading is supported; serializing a UserConversation with this converter throws.
        throw new NotSupportedException();
    }
}
