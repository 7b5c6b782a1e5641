// Stand-in for the Unity engine (UnityEngine): reads the JSON form of assets (ASSETS.md) and JsonUtility text into
// objects, by Unity's field rules (plus settable properties for the engine's own types in assets).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.Serialization;

namespace UnityEngine
{
    internal sealed class ReadContext
    {
        public GameObject PrefabRoot;
        public bool JsonUtility;
        public string Where = "";
        // In a ScriptableObject asset: the objects written inline with a name in its lists, by "list/name"
        // ("#nodes/Hello"), made before the fields are read so that any of them can be referenced.
        public Dictionary<string, Object> Named;
        public Dictionary<JObject, Object> Made;
    }

    /// <summary>
    /// A type that reads some keys of its asset JSON itself (a persistent call's "arg", xNode's port links);
    /// read turns a JSON value into a value of a type (references resolved as in the asset).
    /// </summary>
    internal interface IAssetKeyReader
    {
        bool ReadKey(string key, JToken value, Func<JToken, Type, object> read);
    }

    internal static class AssetReader
    {
        // ---- prefabs ----

        public static GameObject ReadPrefab(JObject json, string name, Action<GameObject> onCreated)
        {
            ReadContext ctx = new ReadContext { Where = name };
            List<(object target, JObject json)> fills = new List<(object, JObject)>();
            GameObject root = BuildNode(json, null, name, fills);
            ctx.PrefabRoot = root;
            onCreated?.Invoke(root);
            foreach (var (target, j) in fills) ReadInto(target, j, ctx);
            // A RectTransform stands where its anchoredPosition puts it in its parent's rect (parents come first).
            foreach (var (target, _) in fills) (target as RectTransform)?.ForceUpdateRectTransforms();
            return root;
        }

        static GameObject BuildNode(JObject node, Transform parent, string defaultName, List<(object, JObject)> fills)
        {
            GameObject go = new GameObject((string)node["name"] ?? defaultName, true);
            Transform t = go.m_Transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (node["tag"] != null) go.tag = (string)node["tag"];
            JToken layer = node["layer"];
            if (layer != null) go.m_Layer = layer.Type == JTokenType.String ? Math.Max(0, LayerMask.NameToLayer((string)layer)) : (int)layer;
            if (node["active"] != null) go.m_ActiveSelf = (bool)node["active"];
            if (node["static"] != null) go.isStatic = (bool)node["static"];

            if (node["components"] is JArray comps)
            {
                foreach (JToken c in comps)
                {
                    if (!(c is JObject cj)) continue;
                    Type type = TypeResolver.Find((string)cj["$type"]);
                    if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                    {
                        Debug.LogError("Prefab " + defaultName + ": component type '" + (string)cj["$type"] + "' not found.");
                        continue;
                    }
                    Component comp;
                    if (typeof(Transform).IsAssignableFrom(type))
                    {
                        comp = type.IsInstanceOfType(go.m_Transform) ? go.m_Transform : Lifecycle.ReplaceTransform(go, type);
                        t = go.m_Transform;
                    }
                    else
                    {
                        comp = (Component)Activator.CreateInstance(type, true);
                        Lifecycle.Attach(go, comp);
                    }
                    if (cj["enabled"] != null && comp is Behaviour b) b.m_Enabled = (bool)cj["enabled"];
                    fills.Add((comp, cj));
                }
            }
            ReadPose(node, t);
            AddRequired(go);
            if (node["children"] is JArray children)
            {
                foreach (JToken child in children)
                {
                    if (child is JObject cj) BuildNode(cj, t, "GameObject", fills);
                }
            }
            return go;
        }

        static void ReadPose(JObject node, Transform t)
        {
            JToken p = node["position"] ?? node["localPosition"];
            if (p != null) t.m_LocalPosition = (Vector3)ReadValue(p, typeof(Vector3), null);
            JToken r = node["rotation"] ?? node["localRotation"] ?? node["localEulerAngles"];
            if (r != null) t.localRotation = (Quaternion)ReadValue(r, typeof(Quaternion), null);
            JToken s = node["scale"] ?? node["localScale"];
            if (s != null)
            {
                t.m_LocalScale = s.Type == JTokenType.Integer || s.Type == JTokenType.Float
                    ? Vector3.one * (float)s
                    : (Vector3)ReadValue(s, typeof(Vector3), null);
            }
        }

        // Components a [RequireComponent] asks for and the prefab left out.
        static void AddRequired(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                foreach (RequireComponent req in c.GetType().GetCustomAttributes<RequireComponent>(true))
                {
                    foreach (Type required in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    {
                        if (required == null || required.IsAbstract || typeof(Transform).IsAssignableFrom(required) || go.GetComponent(required) != null) continue;
                        Lifecycle.Attach(go, (Component)Activator.CreateInstance(required, true));
                    }
                }
            }
        }

        // ---- ScriptableObjects and other engine objects ----

        public static Object ReadObject(Type type, JObject json, string name, Action<Object> onCreated, ReadContext outer = null)
        {
            // An embedded object sees the names of the asset around it, and its own names stay inside it.
            ReadContext ctx = outer == null
                ? new ReadContext { Where = name }
                : new ReadContext { Where = outer.Where, PrefabRoot = outer.PrefabRoot, Made = outer.Made,
                    Named = outer.Named == null ? null : new Dictionary<string, Object>(outer.Named) };
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject so = ScriptableObject.CreateUninitialized(type);
                if (so == null) return null;
                so.m_Name = name;
                onCreated?.Invoke(so);
                MakeNamed(json, ctx);
                ReadInto(so, json, ctx);
                so.Wake();
                return so;
            }
            Object o = DataAssets.Placeholder(type, name);
            if (o == null) return null;
            onCreated?.Invoke(o);
            ReadInto(o, json, ctx);
            return o;
        }

        // The ScriptableObjects written inline with a "name" in the asset's lists (a graph's nodes), made up front.
        static void MakeNamed(JObject json, ReadContext ctx)
        {
            foreach (JProperty p in json.Properties())
            {
                if (!(p.Value is JArray list)) continue;
                foreach (JToken item in list)
                {
                    if (!(item is JObject o) || o["name"] == null || o["$type"] == null) continue;
                    Type type = TypeResolver.Find((string)o["$type"]);
                    if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) continue;
                    ScriptableObject made = ScriptableObject.CreateUninitialized(type);
                    made.m_Name = (string)o["name"];
                    ctx.Named ??= new Dictionary<string, Object>();
                    ctx.Made ??= new Dictionary<JObject, Object>(ReferenceEqualityComparer.Instance);
                    ctx.Named[p.Name + "/" + made.m_Name] = made;
                    ctx.Made[o] = made;
                }
            }
        }

        // ---- members ----

        sealed class Member
        {
            public FieldInfo Field;
            public PropertyInfo Property;
            public Type Type => Field != null ? Field.FieldType : Property.PropertyType;
            public bool Reference => Field != null && Field.IsDefined(typeof(SerializeReference), false);

            public void Set(object target, object value)
            {
                if (Field != null) Field.SetValue(target, value);
                else Property.SetValue(target, value);
            }
        }

        static readonly Dictionary<(Type, bool), Dictionary<string, Member>> s_Members = new Dictionary<(Type, bool), Dictionary<string, Member>>();

        // Serialized fields by name (also their FormerlySerializedAs names, and "x" for an auto-property's backing
        // field or an m_X field); outside JsonUtility also settable properties and other fields.
        static Dictionary<string, Member> Members(Type type, bool strict)
        {
            lock (s_Members)
            {
                if (s_Members.TryGetValue((type, strict), out var map)) return map;
                map = new Dictionary<string, Member>();
                void Add(string key, Member m)
                {
                    if (!string.IsNullOrEmpty(key) && !map.ContainsKey(key)) map[key] = m;
                }
                foreach (FieldInfo f in SerializedFields.Of(type)) Add(f.Name, new Member { Field = f });
                foreach (FieldInfo f in SerializedFields.Of(type))
                {
                    Member m = new Member { Field = f };
                    foreach (FormerlySerializedAsAttribute old in f.GetCustomAttributes<FormerlySerializedAsAttribute>()) Add(old.oldName, m);
                    // These aliases are added even when strict is set for JsonUtility, so this
                    // stub's JsonUtility reads an auto-property's backing field from key "x" and
                    // an m_X field from "x". Unity's JsonUtility matches only the fields' own
                    // names, such as "<x>k__BackingField" or "m_X".
                    if (f.Name.StartsWith("<") && f.Name.EndsWith(">k__BackingField")) Add(f.Name.Substring(1, f.Name.IndexOf('>') - 1), m);
                    if (f.Name.StartsWith("m_") && f.Name.Length > 2) Add(char.ToLowerInvariant(f.Name[2]) + f.Name.Substring(3), m);
                }
                if (!strict)
                {
                    for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    {
                        foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (p.GetIndexParameters().Length == 0 && p.GetSetMethod(true) != null) Add(p.Name, new Member { Property = p });
                        }
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (!f.IsInitOnly && !f.IsLiteral) Add(f.Name, new Member { Field = f });
                        }
                    }
                }
                s_Members[(type, strict)] = map;
                return map;
            }
        }

        public static void ReadInto(object target, JObject json, ReadContext ctx)
        {
            Dictionary<string, Member> members = Members(target.GetType(), ctx.JsonUtility);
            IAssetKeyReader own = ctx.JsonUtility ? null : target as IAssetKeyReader;
            foreach (JProperty p in json.Properties())
            {
                if (p.Name == "$type" || p.Name == "enabled" && target is Behaviour) continue;
                if (own != null)
                {
                    try
                    {
                        if (own.ReadKey(p.Name, p.Value, (value, type) => ReadValue(value, type, ctx))) continue;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Asset " + ctx.Where + ": key '" + p.Name + "' of " + target.GetType().Name + ": " + e.Message);
                        continue;
                    }
                }
                if (members.TryGetValue(p.Name, out Member m))
                {
                    try
                    {
                        m.Set(target, ReadValue(p.Value, m.Type, ctx, m.Reference));
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Asset " + ctx.Where + ": field '" + p.Name + "' of " + target.GetType().Name + ": " + e.Message);
                    }
                }
                else if (p.Name == "name" && target is Object o)
                {
                    o.name = (string)p.Value;
                }
                else if (!ctx.JsonUtility)
                {
                    Debug.LogWarning("Asset " + ctx.Where + ": " + target.GetType().Name + " has no field '" + p.Name + "'.");
                }
            }
            if (target is ISerializationCallbackReceiver r)
            {
                try
                {
                    r.OnAfterDeserialize();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- values ----

        static float F(JToken t) => t.Type == JTokenType.String ? float.Parse((string)t, CultureInfo.InvariantCulture) : (float)t;

        static float[] Numbers(JToken t)
        {
            JArray a = (JArray)t;
            float[] r = new float[a.Count];
            for (int i = 0; i < r.Length; i++) r[i] = F(a[i]);
            return r;
        }

        static float At(float[] v, int i, float fallback = 0f) => i < v.Length ? v[i] : fallback;

        public static object ReadValue(JToken token, Type type, ReadContext ctx, bool reference = false)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (typeof(Object).IsAssignableFrom(type)) return ReadReference(token, type, ctx);
            if (type == typeof(string)) return token.Type == JTokenType.String ? (string)token : token.ToString(Newtonsoft.Json.Formatting.None);
            if (type.IsEnum)
            {
                if (token.Type == JTokenType.String) return Enum.Parse(type, ((string)token).Replace('|', ','), true);
                return Enum.ToObject(type, (long)token);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (type == typeof(bool) && (token.Type == JTokenType.Integer)) return (long)token != 0;
                return token.ToObject(type);
            }
            if (type == typeof(LayerMask))
            {
                if (token is JArray names)
                {
                    List<string> list = new List<string>();
                    foreach (JToken n in names) list.Add((string)n);
                    return (LayerMask)LayerMask.GetMask(list.ToArray());
                }
                if (token.Type == JTokenType.String) return (LayerMask)LayerMask.GetMask(((string)token).Split(','));
                if (token is JObject lm) return (LayerMask)(int)lm["value"];
                return (LayerMask)(int)token;
            }
            // This stub also reads these structs from number arrays, and colours from "#" strings,
            // with JsonUtility set too, whereas Unity's JsonUtility reads them only from objects
            // of named fields such as {"x":1,"y":2}.
            if (token is JArray arr && IsVectorLike(type)) return ReadVector(arr, type);
            if ((type == typeof(Color) || type == typeof(Color32)) && token.Type == JTokenType.String)
            {
                if (!ColorUtility.TryParseHtmlString((string)token, out Color c)) throw new FormatException("bad colour '" + token + "'");
                return type == typeof(Color) ? (object)c : (Color32)c;
            }
            if (type.IsArray)
            {
                Type et = type.GetElementType();
                JArray items = token as JArray ?? new JArray(token);
                Array a = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) a.SetValue(ReadValue(items[i], et, ctx, reference), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                JArray items = token as JArray ?? new JArray(token);
                foreach (JToken item in items) list.Add(ReadValue(item, et, ctx, reference));
                return list;
            }
            // Unity's serializer does not read Dictionary fields, but this stub fills one from a
            // JSON object by reading each property name as the key type and its value as the value
            // type.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && token is JObject dj)
            {
                Type[] args = type.GetGenericArguments();
                IDictionary dict = (IDictionary)Activator.CreateInstance(type);
                foreach (JProperty p in dj.Properties()) dict[ReadValue(new JValue(p.Name), args[0], ctx)] = ReadValue(p.Value, args[1], ctx);
                return dict;
            }
            if (token is JObject obj)
            {
                Type actual = type;
                string typeName = (string)obj["$type"];
                if (typeName != null)
                {
                    Type named = TypeResolver.Find(typeName);
                    if (named != null && type.IsAssignableFrom(named)) actual = named;
                }
                if (actual.IsAbstract || actual.IsInterface) return null;
                object value = SerializedFields.CreateInstance(actual);
                ReadInto(value, obj, ctx ?? new ReadContext());
                return value;
            }
            return token.ToObject(type);
        }

        static bool IsVectorLike(Type t)
        {
            return t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Vector2Int) || t == typeof(Vector3Int)
                || t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Color32) || t == typeof(Rect) || t == typeof(RectInt) || t == typeof(Bounds);
        }

        // [x, y, z, w] forms; a quaternion of three numbers is Euler angles; colours are 0..1 (Color32 0..255).
        static object ReadVector(JArray a, Type t)
        {
            float[] v = Numbers(a);
            if (t == typeof(Vector2)) return new Vector2(At(v, 0), At(v, 1));
            if (t == typeof(Vector3)) return new Vector3(At(v, 0), At(v, 1), At(v, 2));
            if (t == typeof(Vector4)) return new Vector4(At(v, 0), At(v, 1), At(v, 2), At(v, 3));
            if (t == typeof(Vector2Int)) return new Vector2Int((int)At(v, 0), (int)At(v, 1));
            if (t == typeof(Vector3Int)) return new Vector3Int((int)At(v, 0), (int)At(v, 1), (int)At(v, 2));
            if (t == typeof(Quaternion)) return v.Length == 4 ? new Quaternion(v[0], v[1], v[2], v[3]) : Quaternion.Euler(At(v, 0), At(v, 1), At(v, 2));
            if (t == typeof(Color)) return new Color(At(v, 0), At(v, 1), At(v, 2), At(v, 3, 1f));
            if (t == typeof(Color32)) return new Color32((byte)At(v, 0), (byte)At(v, 1), (byte)At(v, 2), (byte)At(v, 3, 255f));
            if (t == typeof(Rect)) return new Rect(At(v, 0), At(v, 1), At(v, 2), At(v, 3));
            if (t == typeof(RectInt)) return new RectInt((int)At(v, 0), (int)At(v, 1), (int)At(v, 2), (int)At(v, 3));
            return new Bounds(new Vector3(At(v, 0), At(v, 1), At(v, 2)), new Vector3(At(v, 3), At(v, 4), At(v, 5)));
        }

        // "@path" names an asset under data/; "#" the prefab's root and "#A/B" an object inside the prefab.
        static Object ReadReference(JToken token, Type type, ReadContext ctx)
        {
            if (token.Type == JTokenType.String)
            {
                string s = (string)token;
                if (s.Length == 0) return null;
                if (s[0] == '@') return DataAssets.Reference(s.Substring(1), type);
                if (s[0] == '#')
                {
                    if (ctx?.PrefabRoot == null)
                    {
                        if (ctx?.Named != null && ctx.Named.TryGetValue(s.Substring(1), out Object named) && type.IsInstanceOfType(named)) return named;
                        if (ctx != null) Debug.LogWarning("Asset " + ctx.Where + ": nothing called '" + s + "' in the asset.");
                        return null;
                    }
                    Transform t = s.Length == 1 ? ctx.PrefabRoot.m_Transform : ctx.PrefabRoot.m_Transform.Find(s.Substring(1));
                    if (t == null)
                    {
                        Debug.LogWarning("Asset " + ctx.Where + ": no object '" + s + "' in the prefab.");
                        return null;
                    }
                    if (type.IsAssignableFrom(typeof(GameObject))) return t.m_GameObject;
                    return t.m_GameObject.GetComponent(type) as Object;
                }
                return DataAssets.Reference(s, type);
            }
            if (token is JObject o && o["$type"] != null && !(ctx?.JsonUtility ?? false))
            {
                Type named = TypeResolver.Find((string)o["$type"]);
                if (ctx?.Made != null && ctx.Made.TryGetValue(o, out Object made) && type.IsInstanceOfType(made))
                {
                    ReadInto(made, o, ctx);
                    ((ScriptableObject)made).Wake();
                    return made;
                }
                if (named != null && type.IsAssignableFrom(named) && !typeof(Component).IsAssignableFrom(named) && named != typeof(GameObject))
                {
                    return ReadObject(named, o, (string)o["name"] ?? named.Name, null, ctx);
                }
            }
            return null;
        }
    }
}
