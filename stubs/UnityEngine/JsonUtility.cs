// Stand-in for the Unity engine (UnityEngine): JsonUtility with Unity's field rules (public and [SerializeField]
// fields, no properties or dictionaries, enums as numbers, engine objects as {"instanceID":n}).
using System;
using System.Collections;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // A top-level array, list, enum or primitive comes out here as a bare JSON value (a
            // list of 1 and 2 gives [1,2]), while Unity's ToJson gives {} for those.
            JToken token = Write(obj, obj.GetType(), 0);
            if (!prettyPrint) return token.ToString(Formatting.None);
            using (System.IO.StringWriter sw = new System.IO.StringWriter())
            using (JsonTextWriter w = new JsonTextWriter(sw) { Formatting = Formatting.Indented, Indentation = 4 })
            {
                token.WriteTo(w);
                w.Flush();
                return sw.ToString();
            }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object value = SerializedFields.CreateInstance(type);
            FromJsonOverwrite(json, value);
            return value;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            JObject o;
            try
            {
                o = JObject.Parse(json);
            }
            catch (JsonReaderException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            AssetReader.ReadInto(objectToOverwrite, o, new ReadContext { JsonUtility = true, Where = "JSON" });
        }

        static JToken Write(object value, Type declared, int depth)
        {
            if (value == null)
            {
                if (declared == typeof(string)) return new JValue("");
                if (typeof(Object).IsAssignableFrom(declared)) return new JObject { ["instanceID"] = 0 };
                return JValue.CreateNull();
            }
            Type t = value.GetType();
            if (value is Object uo && depth > 0) return new JObject { ["instanceID"] = uo == null ? 0 : uo.GetInstanceID() };
            if (t.IsEnum) return new JValue(Convert.ToInt64(value));
            if (t.IsPrimitive || value is string || value is decimal) return new JValue(value);
            if (value is IList list && (t.IsArray || t.IsGenericType))
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                JArray a = new JArray();
                foreach (object item in list) a.Add(Write(item, et, depth + 1));
                return a;
            }
            JObject o = new JObject();
            if (depth > SerializedFields.MaxDepth) return o;
            if (value is ISerializationCallbackReceiver r) r.OnBeforeSerialize();
            foreach (FieldInfo f in SerializedFields.Of(t)) o[f.Name] = Write(f.GetValue(value), f.FieldType, depth + 1);
            return o;
        }
    }
}
