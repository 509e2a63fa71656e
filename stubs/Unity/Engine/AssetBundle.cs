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
            AssetBundle bundle = new AssetBundle((byte[])binary.Clone());
            return bundle;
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
                Newtonsoft.Json.Linq.JObject content = Newtonsoft.Json.Linq.JObject.Parse(new UTF8Encoding(false, true).GetString(m_Bytes));
                Newtonsoft.Json.Linq.JArray assets = content["assets"] as Newtonsoft.Json.Linq.JArray;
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
                Newtonsoft.Json.Linq.JObject content = Newtonsoft.Json.Linq.JObject.Parse(new UTF8Encoding(false, true).GetString(m_Bytes));
                Newtonsoft.Json.Linq.JObject texts = content["texts"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JProperty text = texts == null ? null : texts.Property(assetName, StringComparison.OrdinalIgnoreCase);
                return text == null ? null : (string)text.Value;
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>A data asset's serialized fields: the bundle's JSON object holds them in "objects" by asset name.</summary>
        private string Fields(string assetName)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject content = Newtonsoft.Json.Linq.JObject.Parse(new UTF8Encoding(false, true).GetString(m_Bytes));
                Newtonsoft.Json.Linq.JObject objects = content["objects"] as Newtonsoft.Json.Linq.JObject;
                Newtonsoft.Json.Linq.JProperty fields = objects == null ? null : objects.Property(assetName, StringComparison.OrdinalIgnoreCase);
                return fields == null ? Text(assetName) : fields.Value.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception e) when (e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                return null;
            }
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
                if (text == null && typeof(ScriptableObject).IsAssignableFrom(kind) && !kind.IsAbstract && (text = Fields(name)) != null)
                {
                    // A data asset whose serialized fields the bundle carries: read, filled, told it is
                    // deserialized, then woken.
                    ScriptableObject data = ScriptableObject.CreateUninitialised(kind);
                    data.name = Path.GetFileNameWithoutExtension(name);
                    JsonUtility.FromJsonOverwrite(text, data);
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
