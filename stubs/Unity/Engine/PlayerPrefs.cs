// Stand-in for the Unity engine: UnityEngine.PlayerPrefs, kept in a JSON file under Engine.DataPath (written on every set and on Save).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// This stub offers only typed get and set with an explicit default, DeleteKey and Save;
    /// Unity's PlayerPrefs also has HasKey, DeleteAll and Get overloads without a default.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "playerprefs.json";
        private static readonly object s_Lock = new object();
        private static Dictionary<string, Entry> s_Values;

        private sealed class Entry
        {
            public string Type;
            public string Value;
        }

        private static string FilePath
        {
            get { return Path.Combine(Engine.DataPath, FileName); }
        }

        internal static void Reload()
        {
            lock (s_Lock)
            {
                s_Values = null;
            }
        }

        private static Dictionary<string, Entry> Values
        {
            get
            {
                if (s_Values == null)
                {
                    s_Values = new Dictionary<string, Entry>();
                    string path = FilePath;
                    if (File.Exists(path))
                    {
                        try
                        {
                            s_Values = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? new Dictionary<string, Entry>();
                        }
                        catch (JsonException e)
                        {
                            Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message);
                        }
                    }
                }
                return s_Values;
            }
        }

        /// <summary>
        /// Every set rewrites the whole file at once in this stub, unlike Unity, which keeps
        /// changes in memory until Save or application quit.
        /// </summary>
        private static void Set(string key, string type, string value)
        {
            lock (s_Lock)
            {
                Values[key] = new Entry { Type = type, Value = value };
                Write();
            }
        }

        private static Entry Get(string key, string type)
        {
            lock (s_Lock)
            {
                Entry entry;
                if (key != null && Values.TryGetValue(key, out entry) && entry.Type == type)
                {
                    return entry;
                }
                return null;
            }
        }

        private static void Write()
        {
            Directory.CreateDirectory(Engine.DataPath);
            string path = FilePath;
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(Values, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        public static void SetInt(string key, int value)
        {
            Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        }

        public static int GetInt(string key, int defaultValue)
        {
            Entry entry = Get(key, "int");
            return entry != null ? int.Parse(entry.Value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static float GetFloat(string key, float defaultValue)
        {
            Entry entry = Get(key, "float");
            return entry != null ? float.Parse(entry.Value, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Set(key, "string", value ?? string.Empty);
        }

        public static string GetString(string key, string defaultValue)
        {
            Entry entry = Get(key, "string");
            return entry != null ? entry.Value : defaultValue;
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                if (key != null && Values.Remove(key))
                {
                    Write();
                }
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                Write();
            }
        }
    }
}
