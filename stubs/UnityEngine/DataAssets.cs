// Stand-in for the Unity engine (UnityEngine): the assets under data/ that Resources loads (format: /work/tools/ASSETS.md).
// <path>.json with "$type" is a ScriptableObject (or another engine object); with "components"/"children" a prefab
// (a GameObject tree, never in a scene); other files are TextAssets, images/sounds blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class DataAssets
    {
        sealed class Entry
        {
            public string FullPath;
            public string Key;
            public string Name;
            public string Ext;
        }

        static List<Entry> s_All;
        static Dictionary<string, List<Entry>> s_ByKey;
        static readonly Dictionary<string, Object> s_Main = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> s_Derived = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<string, string> s_TypeNames = new Dictionary<string, string>();

        static readonly HashSet<string> s_TextExts = new HashSet<string> { ".txt", ".json", ".xml", ".csv", ".bytes", ".html", ".htm", ".yaml", ".yml", ".md", ".fnt", ".tsv" };

        // Files that stand for engine objects without JSON, by the type's name (or a base type's name).
        static readonly Dictionary<string, string[]> s_PlaceholderExts = new Dictionary<string, string[]>
        {
            ["Sprite"] = new[] { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".gif", ".bmp" },
            ["Texture"] = new[] { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".gif", ".bmp", ".exr" },
            ["AudioClip"] = new[] { ".wav", ".ogg", ".mp3", ".aif", ".aiff" },
            ["Font"] = new[] { ".ttf", ".otf" },
            ["Material"] = new[] { ".mat" },
        };

        public static void Clear()
        {
            s_All = null;
            s_ByKey = null;
            s_Main.Clear();
            s_Derived.Clear();
            s_TypeNames.Clear();
        }

        static string Normalize(string path) => path.Replace('\\', '/').Trim('/').ToLowerInvariant();

        static void EnsureIndex()
        {
            if (s_All != null) return;
            s_All = new List<Entry>();
            s_ByKey = new Dictionary<string, List<Entry>>();
            string root = DataFolder.Path;
            if (!Directory.Exists(root)) return;
            List<string> files = new List<string>(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            foreach (string f in files)
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".meta" || Path.GetFileName(f).StartsWith(".")) continue;
                string rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                string noExt = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                Entry e = new Entry { FullPath = f, Key = Normalize(noExt), Name = Path.GetFileNameWithoutExtension(f), Ext = ext };
                s_All.Add(e);
                if (!s_ByKey.TryGetValue(e.Key, out List<Entry> list)) s_ByKey[e.Key] = list = new List<Entry>();
                list.Add(e);
            }
        }

        public static Object Load(string path, Type type)
        {
            EnsureIndex();
            if (!s_ByKey.TryGetValue(Normalize(path), out List<Entry> entries)) return null;
            foreach (Entry e in entries)
            {
                Object o = Adapt(e, type);
                if (o != null) return o;
            }
            return null;
        }

        public static List<Object> LoadAll(string folder, Type type)
        {
            EnsureIndex();
            string key = Normalize(folder ?? "");
            string prefix = key.Length == 0 ? "" : key + "/";
            List<Object> list = new List<Object>();
            foreach (Entry e in s_All.ToArray())
            {
                if (e.Key != key && !e.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                Object o = Adapt(e, type);
                if (o != null) list.Add(o);
            }
            return list;
        }

        // Loads every JSON asset whose "$type" is the type or derives from it.
        public static void LoadAllOfType(Type type)
        {
            EnsureIndex();
            foreach (Entry e in s_All.ToArray())
            {
                if (e.Ext != ".json") continue;
                if (!s_TypeNames.TryGetValue(e.FullPath, out string typeName))
                {
                    typeName = null;
                    try
                    {
                        if (JToken.Parse(File.ReadAllText(e.FullPath)) is JObject o) typeName = (string)o["$type"];
                    }
                    catch (Exception)
                    {
                    }
                    s_TypeNames[e.FullPath] = typeName;
                }
                Type t = typeName == null ? null : TypeResolver.Find(typeName);
                if (t != null && type.IsAssignableFrom(t)) Adapt(e, type);
            }
        }

        public static IEnumerable<Object> LoadedPrefabs()
        {
            foreach (Object o in new List<Object>(s_Main.Values))
            {
                if (o is GameObject go && !go.m_Destroyed) yield return go;
            }
        }

        static bool IsText(Entry e) => s_TextExts.Contains(e.Ext);

        static Object Adapt(Entry e, Type type)
        {
            if (typeof(TextAsset).IsAssignableFrom(type)) return IsText(e) ? Derived(e, typeof(TextAsset)) : null;
            if (e.Ext == ".json")
            {
                Object main = MainAsset(e);
                if (main != null)
                {
                    if (type.IsInstanceOfType(main)) return main;
                    if (main is GameObject go && (typeof(Component).IsAssignableFrom(type) || type.IsInterface)) return go.GetComponent(type) as Object;
                    return null;
                }
            }
            // When asked for Object, a file that is not JSON loads only as a TextAsset, so an
            // image or sound gives null here, whereas Unity's Resources.Load would return its
            // texture or clip.
            if (type == typeof(Object)) return IsText(e) ? Derived(e, typeof(TextAsset)) : null;
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            if (!PlaceholderFits(type, e.Ext)) return null;
            return Derived(e, type);
        }

        static bool PlaceholderFits(Type type, string ext)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (s_PlaceholderExts.TryGetValue(t.Name, out string[] exts)) return Array.IndexOf(exts, ext) >= 0;
            }
            return false;
        }

        static Object Derived(Entry e, Type type)
        {
            if (s_Derived.TryGetValue((e.FullPath, type), out Object o) && !o.m_Destroyed) return o;
            if (type == typeof(TextAsset)) o = new TextAsset(e.Name, File.ReadAllBytes(e.FullPath));
            else o = Placeholder(type, e.Name);
            if (o != null) s_Derived[(e.FullPath, type)] = o;
            return o;
        }

        // A blank engine object (sprite, texture, clip, ...) named after the asset.
        internal static Object Placeholder(Type type, string name)
        {
            if (type.IsAbstract || type.IsInterface) return null;
            Object o = (Object)SerializedFields.CreateInstance(type);
            if (o.m_InstanceID == 0) o.m_InstanceID = Object.NextInstanceID();
            o.m_Name = name;
            return o;
        }

        // The object a reference "@path" names: the asset at path, else a blank placeholder of the field's type
        // (for engine objects such as sprites; prefabs and ScriptableObjects must exist).
        internal static Object Reference(string path, Type type)
        {
            Object o = Load(path, type);
            if (o != null) return o;
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type)
                || typeof(TextAsset).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract)
            {
                Debug.LogWarning("Asset reference '@" + path + "' (" + type.Name + ") not found under data/.");
                return null;
            }
            string key = "@" + Normalize(path);
            if (s_Derived.TryGetValue((key, type), out o) && !o.m_Destroyed) return o;
            string name = path.Replace('\\', '/').TrimEnd('/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            o = Placeholder(type, name);
            if (o != null) s_Derived[(key, type)] = o;
            return o;
        }

        static Object MainAsset(Entry e)
        {
            if (s_Main.TryGetValue(e.FullPath, out Object cached))
            {
                if ((object)cached == null || !cached.m_Destroyed) return cached;
                s_Main.Remove(e.FullPath);
            }
            s_Main[e.FullPath] = null;
            JToken token;
            try
            {
                token = JToken.Parse(File.ReadAllText(e.FullPath));
            }
            catch (Exception ex)
            {
                Debug.LogError("Asset " + e.FullPath + " is not valid JSON: " + ex.Message);
                return null;
            }
            if (!(token is JObject json)) return null;
            string typeName = (string)json["$type"];
            Type type = typeName == null ? null : TypeResolver.Find(typeName);
            if (typeName != null && type == null)
            {
                Debug.LogError("Asset " + e.FullPath + ": type '" + typeName + "' not found.");
                return null;
            }
            if (type == typeof(GameObject) || (type == null && (json["components"] != null || json["children"] != null)))
            {
                return AssetReader.ReadPrefab(json, e.Name, root => s_Main[e.FullPath] = root);
            }
            if (type == null || !typeof(Object).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)) return null;
            return AssetReader.ReadObject(type, json, e.Name, o => s_Main[e.FullPath] = o);
        }
    }
}
