// Stand-in for the Unity engine (UnityEngine): PlayerPrefs, kept in <persistentDataPath>/PlayerPrefs.json
// (read at first use, written by Save and at Application.Quit).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Nothing in this stub ever throws this exception, while Unity's PlayerPrefs setters can throw
    /// it when the preferences storage limit is reached.
    /// </summary>
    public class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error)
        {
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static bool s_Dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        JObject o = JObject.Parse(File.ReadAllText(FilePath));
                        foreach (var p in o)
                        {
                            switch (p.Value.Type)
                            {
                                case JTokenType.Integer: s_Values[p.Key] = (int)p.Value; break;
                                case JTokenType.Float: s_Values[p.Key] = (float)p.Value; break;
                                default: s_Values[p.Key] = (string)p.Value; break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs could not be read: " + e.Message);
                }
                return s_Values;
            }
        }

        static void Set(string key, object value)
        {
            Values[key] = value;
            s_Dirty = true;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) s_Dirty = true;
        }

        public static void DeleteAll()
        {
            Values.Clear();
            s_Dirty = true;
        }

        public static void Save()
        {
            if (!s_Dirty || s_Values == null) return;
            JObject o = new JObject();
            foreach (var kv in s_Values) o[kv.Key] = JToken.FromObject(kv.Value);
            File.WriteAllText(FilePath, o.ToString());
            s_Dirty = false;
        }
    }
}
