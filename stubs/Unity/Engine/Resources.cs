// Stand-in for the Unity engine: UnityEngine.Resources reading Engine.ResourcesPath (text assets, ScriptableObjects from JSON),
// prefabs from the factories registered with Engine.RegisterPrefab, and blank placeholders for art.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        private static readonly Dictionary<string, Func<GameObject>> s_PrefabFactories = new Dictionary<string, Func<GameObject>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static void RegisterPrefab(string path, Func<GameObject> factory)
        {
            path = Normalise(path);
            s_PrefabFactories[path] = factory;
            s_Loaded.Remove(CacheKey(path, typeof(GameObject)));
        }

        internal static bool HasPrefab(string path)
        {
            return s_PrefabFactories.ContainsKey(Normalise(path));
        }

        internal static void ResetAll()
        {
            s_PrefabFactories.Clear();
            s_Loaded.Clear();
        }

        private static string Normalise(string path)
        {
            return (path ?? string.Empty).Replace('\\', '/').Trim('/');
        }

        private static string CacheKey(string path, Type kind)
        {
            return kind.FullName + ":" + path;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalise(path);
            Type type = systemTypeInstance ?? typeof(Object);
            if (typeof(Component).IsAssignableFrom(type))
            {
                GameObject prefab = (GameObject)Load(path, typeof(GameObject));
                return prefab != null ? prefab.GetComponent(type) : null;
            }
            Type kind = KindOf(path, type);
            if (kind == null)
            {
                return null;
            }
            string key = CacheKey(path, kind);
            Object cached;
            if (s_Loaded.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }
            Object loaded = Create(path, kind);
            if (loaded != null)
            {
                s_Loaded[key] = loaded;
            }
            return loaded;
        }

        /// <summary>What a load of this path as this type yields: the type to create, or null when nothing is there.</summary>
        private static Type KindOf(string path, Type type)
        {
            if (type == typeof(GameObject))
            {
                return s_PrefabFactories.ContainsKey(path) ? typeof(GameObject) : null;
            }
            // A load with no type finds only prefabs and text files here, while Unity's untyped
            // load returns whatever asset sits at the path.
            if (type == typeof(Object))
            {
                if (s_PrefabFactories.ContainsKey(path))
                {
                    return typeof(GameObject);
                }
                return FindText(path) != null ? typeof(TextAsset) : null;
            }
            if (typeof(TextAsset).IsAssignableFrom(type))
            {
                return FindText(path) != null ? typeof(TextAsset) : null;
            }
            // ScriptableObjects are read from a .json file at the path, whereas Unity loads them
            // from its own serialised asset data.
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return !type.IsAbstract && File.Exists(FullPath(path) + ".json") ? type : null;
            }
            // These art and audio types always yield a blank placeholder, even when nothing exists
            // at the path, unlike Unity, which returns null for a missing asset.
            if (type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(AudioClip)
                || type == typeof(Material) || type == typeof(Font) || type == typeof(Shader) || type == typeof(Mesh))
            {
                return type;
            }
            return null;
        }

        private static Object Create(string path, Type kind)
        {
            string name = Path.GetFileName(path);
            if (kind == typeof(GameObject))
            {
                GameObject prefab = Engine.CreateAsset(s_PrefabFactories[path]);
                if (prefab != null)
                {
                    prefab.name = name;
                }
                return prefab;
            }
            if (kind == typeof(TextAsset))
            {
                TextAsset text = new TextAsset(File.ReadAllBytes(FindText(path)));
                text.name = name;
                return text;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(kind))
            {
                ScriptableObject asset = ScriptableObject.CreateUninitialised(kind);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(FullPath(path) + ".json"), asset);
                asset.name = name;
                asset.Activate();
                return asset;
            }
            return Placeholder(kind, name);
        }

        /// <summary>A blank stand-in for art or audio that is not here.</summary>
        internal static Object Placeholder(Type kind, string name)
        {
            if (kind == typeof(Sprite))
            {
                return Sprite.Placeholder(name);
            }
            if (kind == typeof(Texture2D) || kind == typeof(Texture))
            {
                return Texture.Placeholder(name);
            }
            if (kind == typeof(AudioClip))
            {
                return AudioClip.Placeholder(name);
            }
            if (kind == typeof(Material))
            {
                Material material = new Material(Shader.Find("Sprites/Default"));
                material.name = name;
                return material;
            }
            if (kind == typeof(Font))
            {
                return new Font(name);
            }
            if (kind == typeof(Shader))
            {
                return Shader.Find(name);
            }
            if (kind == typeof(Mesh))
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                return mesh;
            }
            if (kind == typeof(TextAsset))
            {
                TextAsset text = new TextAsset(new byte[0]);
                text.name = name;
                return text;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(kind) && !kind.IsAbstract)
            {
                ScriptableObject asset = Blanks.Asset(kind);
                asset.name = name;
                return asset;
            }
            return null;
        }

        private static string FullPath(string path)
        {
            return Path.Combine(Engine.ResourcesPath, path);
        }

        private static string FindText(string path)
        {
            string full = FullPath(path);
            foreach (string extension in s_TextExtensions)
            {
                if (File.Exists(full + extension))
                {
                    return full + extension;
                }
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return LoadAsync(path, typeof(T));
        }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest request = new ResourceRequest();
            request.CompleteNextFrame(() => request.m_Asset = Load(path, type));
            return request;
        }
    }
}
