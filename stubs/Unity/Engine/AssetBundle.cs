// Stand-in for the Unity engine: UnityEngine.AssetBundle. A bundle file is just bytes here; its assets are missing art,
// so LoadAsset gives a blank placeholder of the asked type named after the asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundle m_AssetBundle;

        public AssetBundle assetBundle
        {
            get { return m_AssetBundle; }
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal Object m_Asset;
        internal Object[] m_AllAssets = new Object[0];

        public Object asset
        {
            get { return m_Asset; }
        }

        public Object[] allAssets
        {
            get { return m_AllAssets; }
        }
    }

    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        private readonly byte[] m_Bytes;
        private readonly Dictionary<string, Object> m_Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle(byte[] bytes)
        {
            m_Bytes = bytes ?? new byte[0];
        }

        public bool isStreamedSceneAssetBundle
        {
            get { return false; }
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null)
            {
                return null;
            }
            AssetBundle bundle = new AssetBundle((byte[])binary.Clone());
            s_Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            AssetBundleCreateRequest request = new AssetBundleCreateRequest();
            request.CompleteNextFrame(() => request.m_AssetBundle = LoadFromMemory(binary));
            return request;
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

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            AssetBundleCreateRequest request = new AssetBundleCreateRequest();
            request.CompleteNextFrame(() => request.m_AssetBundle = LoadFromFile(path));
            return request;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles()
        {
            s_Loaded.RemoveAll(b => b == null);
            return s_Loaded.ToArray();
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

        public bool Contains(string name)
        {
            return Array.IndexOf(GetAllAssetNames(), (name ?? string.Empty).ToLowerInvariant()) >= 0;
        }

        public Object LoadAsset(string name)
        {
            return LoadAsset(name, typeof(Object));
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
                asset = Resources.Placeholder(kind, Path.GetFileNameWithoutExtension(name));
                if (asset == null && typeof(GameObject) == kind)
                {
                    asset = StandIn.Engine.CreateAsset(() => new GameObject(Path.GetFileNameWithoutExtension(name)));
                }
                if (asset != null)
                {
                    m_Assets[key] = asset;
                }
            }
            return asset;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return LoadAssetAsync(name, typeof(T));
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            AssetBundleRequest request = new AssetBundleRequest();
            request.CompleteNextFrame(() =>
            {
                request.m_Asset = LoadAsset(name, type);
                request.m_AllAssets = request.m_Asset != null ? new[] { request.m_Asset } : new Object[0];
            });
            return request;
        }

        public Object[] LoadAllAssets()
        {
            return LoadAllAssets(typeof(Object));
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object asset in LoadAllAssets(typeof(T)))
            {
                result.Add((T)asset);
            }
            return result.ToArray();
        }

        public Object[] LoadAllAssets(Type type)
        {
            List<Object> result = new List<Object>();
            foreach (string name in GetAllAssetNames())
            {
                Object asset = LoadAsset(name, type);
                if (asset != null)
                {
                    result.Add(asset);
                }
            }
            return result.ToArray();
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
            s_Loaded.Remove(this);
            m_Destroyed = true;
        }
    }
}
