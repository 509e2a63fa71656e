// Stand-in for the Unity engine: UnityEngine.AssetBundle. A bundle file is just bytes here; its assets are missing art,
// so LoadAsset gives a blank placeholder of the asked type named after the asset; its text and data assets are in its JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly byte[] m_Bytes;
        private readonly Dictionary<string, Object> m_Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle(byte[] bytes)
        {
            m_Bytes = bytes ?? new byte[0];
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null)
            {
                return null;
            }
            return new AssetBundle((byte[])binary.Clone());
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = LoadFromMemory(File.ReadAllBytes(path));
            bundle.name = Path.GetFileName(path);
            return bundle;
        }

        /// <summary>The asset names the bundle lists: a bundle here is a JSON object whose "assets" array names them.</summary>
        public string[] GetAllAssetNames()
        {
            List<string> names = new List<string>();
            try
            {
                Newtonsoft.Json.Linq.JArray assets = Read("assets", null, reader => Newtonsoft.Json.Linq.JToken.ReadFrom(reader)) as Newtonsoft.Json.Linq.JArray;
                if (assets != null)
                {
                    foreach (Newtonsoft.Json.Linq.JToken asset in assets)
                    {
                        names.Add(((string)asset ?? string.Empty).ToLowerInvariant());
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                Debug.LogWarning("AssetBundle " + name + " lists no assets: " + e.Message);
            }
            return names.ToArray();
        }

        /// <summary>A text asset's content: the bundle's JSON object holds them in "texts" by asset name (art is not here, data is).</summary>
        private string Text(string assetName)
        {
            try
            {
                return Read("texts", assetName, reader => reader.TokenType == Newtonsoft.Json.JsonToken.String ? (string)reader.Value : null);
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes a data asset: the bundle's JSON object holds its serialized fields in "objects"
        /// by asset name (or as JSON text in "texts"). False when the bundle has none for it.
        /// </summary>
        private bool Deserialize(string assetName, ScriptableObject data)
        {
            Func<Type, string, Object> outer = JsonUtility.s_NamedAsset;
            JsonUtility.s_NamedAsset = NamedAsset;
            try
            {
                return DeserializeFields(assetName, data);
            }
            finally
            {
                JsonUtility.s_NamedAsset = outer;
            }
        }

        /// <summary>
        /// The asset a data asset's reference names: a prefab (the component asked for on it), or a data
        /// asset the bundle holds; null for anything else (art).
        /// </summary>
        private Object NamedAsset(Type type, string assetName)
        {
            if ((type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) && Resources.HasPrefab(assetName))
            {
                return LoadAsset(assetName, type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && (Text(assetName) != null || Has("objects", assetName)))
            {
                return LoadAsset(assetName, type);
            }
            return null;
        }

        private bool Has(string section, string assetName)
        {
            try
            {
                return Read(section, assetName, reader => string.Empty) != null;
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        private bool DeserializeFields(string assetName, ScriptableObject data)
        {
            try
            {
                if (Read("objects", assetName, reader =>
                {
                    Newtonsoft.Json.JsonSerializer.Create(JsonUtility.Settings).Populate(reader, data);
                    return data;
                }) != null)
                {
                    return true;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                return false;
            }
            string text = Text(assetName);
            JsonUtility.FromJsonOverwrite(text, data);
            return text != null;
        }

        /// <summary>
        /// Reads one entry of the bundle's JSON object, section or section[assetName] (any case), with
        /// the reader on its value; null when there is none. The rest is only streamed past, not
        /// loaded: a map layout makes a bundle large.
        /// </summary>
        private T Read<T>(string section, string assetName, Func<Newtonsoft.Json.JsonReader, T> read) where T : class
        {
            using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StreamReader(new MemoryStream(m_Bytes), new UTF8Encoding(false, true))))
            {
                if (!reader.Read() || reader.TokenType != Newtonsoft.Json.JsonToken.StartObject || !Find(reader, section))
                {
                    return null;
                }
                if (assetName != null && (reader.TokenType != Newtonsoft.Json.JsonToken.StartObject || !Find(reader, assetName)))
                {
                    return null;
                }
                return read(reader);
            }
        }

        /// <summary>Moves the reader, inside an object, onto the value of the named property (any case); false when there is none.</summary>
        private static bool Find(Newtonsoft.Json.JsonReader reader, string property)
        {
            while (reader.Read() && reader.TokenType == Newtonsoft.Json.JsonToken.PropertyName)
            {
                bool found = string.Equals((string)reader.Value, property, StringComparison.OrdinalIgnoreCase);
                reader.Read();
                if (found)
                {
                    return true;
                }
                reader.Skip();
            }
            return false;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return (T)LoadAsset(name, typeof(T));
        }

        public Object LoadAsset(string name, Type type)
        {
            if (m_Destroyed || string.IsNullOrEmpty(name))
            {
                return null;
            }
            Type kind = type == null || type == typeof(Object) ? typeof(Sprite) : type;
            string key = kind.FullName + ":" + name;
            Object asset;
            if (!m_Assets.TryGetValue(key, out asset) || asset == null)
            {
                string text = typeof(TextAsset).IsAssignableFrom(kind) ? Text(name) : null;
                bool registered = (kind == typeof(GameObject) || typeof(Component).IsAssignableFrom(kind)) && Resources.HasPrefab(name);
                ScriptableObject data = text == null && typeof(ScriptableObject).IsAssignableFrom(kind) && !kind.IsAbstract ? ScriptableObject.CreateUninitialised(kind) : null;
                if (data != null && Deserialize(name, data))
                {
                    // A data asset whose serialized fields the bundle carries: read, filled, told it is
                    // deserialized, then woken.
                    data.name = Path.GetFileNameWithoutExtension(name);
                    StandIn.Blanks.Fill(data);
                    if (data is ISerializationCallbackReceiver)
                    {
                        ((ISerializationCallbackReceiver)data).OnAfterDeserialize();
                    }
                    data.Activate();
                    m_Assets[key] = data;
                    return data;
                }
                asset = text != null ? new TextAsset(text) { name = Path.GetFileNameWithoutExtension(name) }
                    : registered ? Resources.Load(name, kind)
                    : Resources.Placeholder(kind, Path.GetFileNameWithoutExtension(name));
                if (asset == null && (kind == typeof(GameObject) || typeof(Component).IsAssignableFrom(kind)))
                {
                    // A component's blank prefab holds it with its serialized references blank too.
                    GameObject prefab = StandIn.Engine.CreateAsset(() =>
                    {
                        if (kind == typeof(GameObject))
                        {
                            return new GameObject(Path.GetFileNameWithoutExtension(name));
                        }
                        GameObject blank = new GameObject(Path.GetFileNameWithoutExtension(name), typeof(RectTransform));
                        Component component = blank.GetComponent(kind) ?? blank.AddComponent(kind);
                        if (component != null)
                        {
                            StandIn.Blanks.Fill(component);
                        }
                        return blank;
                    });
                    asset = kind == typeof(GameObject) ? prefab : prefab.GetComponent(kind);
                }
                if (asset != null)
                {
                    m_Assets[key] = asset;
                }
            }
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_Assets.Values)
                {
                    if (asset != null)
                    {
                        StandIn.Engine.DestroyNow(asset);
                    }
                }
            }
            m_Assets.Clear();
            m_Destroyed = true;
        }
    }
}
