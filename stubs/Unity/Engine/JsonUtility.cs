// Stand-in for the Unity engine: UnityEngine.JsonUtility (the engine's field rules: public or [SerializeField] fields, no properties).
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (sender, args) => args.ErrorContext.Handled = true
        };

        /// <summary>
        /// While a bundle's data asset is read: the asset of the bundle (or prefab) a reference names,
        /// or null for art, which is not here.
        /// </summary>
        [ThreadStatic]
        internal static Func<Type, string, Object> s_NamedAsset;

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null)
            {
                return;
            }
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }

        /// <summary>Members the engine serialises: public or [SerializeField] instance fields, not [NonSerialized], no Object internals.</summary>
        private sealed class FieldContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject)
                    && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral)
                        {
                            continue;
                        }
                        if (field.IsPublic || field.IsDefined(typeof(SerializeField), true))
                        {
                            members.Add(field);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                if (typeof(Object).IsAssignableFrom(property.PropertyType))
                {
                    property.Converter = ArtReference.Instance;
                    property.ShouldSerialize = owner => false;
                }
                // A list of references (an array or List of assets) reads each the same way.
                Type element = property.PropertyType.IsArray ? property.PropertyType.GetElementType()
                    : property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>) ? property.PropertyType.GetGenericArguments()[0] : null;
                if (element != null && typeof(Object).IsAssignableFrom(element))
                {
                    property.ItemConverter = ArtReference.Instance;
                    property.ShouldSerialize = owner => false;
                }
                return property;
            }
        }

        /// <summary>
        /// A reference to another asset: a data asset's JSON (a bundle's) names the assets it uses: one
        /// the bundle holds (a data asset of its own, a prefab) is that asset, art (not here) a blank
        /// placeholder of that name; any other value is skipped.
        /// </summary>
        private sealed class ArtReference : JsonConverter
        {
            public static readonly ArtReference Instance = new ArtReference();

            public override bool CanConvert(Type objectType)
            {
                return typeof(Object).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.String)
                {
                    string name = (string)reader.Value;
                    return (s_NamedAsset != null ? s_NamedAsset(objectType, name) : null) ?? Resources.Placeholder(objectType, name) ?? existingValue;
                }
                reader.Skip();
                return existingValue;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
