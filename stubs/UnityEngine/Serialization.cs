// Stand-in for the Unity engine (UnityEngine): Unity's serialization rules (which fields are serialized) and the deep
// copy that Instantiate makes of them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    internal static class SerializedFields
    {
        public const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Serializable = new Dictionary<Type, bool>();

        static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component)
                || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform);
        }

        // The fields Unity serializes: public or [SerializeField]/[SerializeReference], not static/readonly/[NonSerialized],
        // of a serializable type; base classes' first.
        public static FieldInfo[] Of(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                List<Type> chain = new List<Type>();
                for (Type t = type; !IsEngineBase(t); t = t.BaseType) chain.Insert(0, t);
                List<FieldInfo> list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        bool reference = f.IsDefined(typeof(SerializeReference), false);
                        if (!f.IsPublic && !reference && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (!reference && !IsSerializableType(f.FieldType, true)) continue;
                        list.Add(f);
                    }
                }
                FieldInfo[] result = list.ToArray();
                s_Fields[type] = result;
                return result;
            }
        }

        public static bool IsSerializableType(Type t, bool allowCollections)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (allowCollections)
            {
                if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], false);
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return false;
            lock (s_Serializable)
            {
                if (s_Serializable.TryGetValue(t, out bool known)) return known;
                bool ok;
                if (t.IsValueType) ok = t.IsSerializable || (t.Namespace != null && t.Namespace.StartsWith("UnityEngine"));
                else ok = t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
                    && !(t.IsGenericType && typeof(IDictionary).IsAssignableFrom(t)) && t.Namespace?.StartsWith("System") != true;
                s_Serializable[t] = ok;
                return ok;
            }
        }

        static bool IsPlainValue(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        public static object CreateInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(t, true);
            }
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- deep copy (Instantiate) ----

        // Copies the serialized fields of src into dst; Object references found in map are remapped.
        public static void CopyFields(object src, object dst, IDictionary<Object, Object> map, int depth = 0)
        {
            if (src is ISerializationCallbackReceiver before) Guard(before.OnBeforeSerialize);
            foreach (FieldInfo f in Of(src.GetType()))
            {
                bool reference = f.IsDefined(typeof(SerializeReference), false);
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth + 1, reference));
            }
            if (dst is ISerializationCallbackReceiver after) Guard(after.OnAfterDeserialize);
        }

        static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public static object CopyValue(object value, Type declared, IDictionary<Object, Object> map, int depth, bool reference)
        {
            if (IsPlainValue(declared))
            {
                if (value == null && declared == typeof(string)) return "";
                return value;
            }
            if (typeof(Object).IsAssignableFrom(declared))
            {
                Object o = value as Object;
                if ((object)o == null) return null;
                if (map != null && map.TryGetValue(o, out Object mapped)) return mapped;
                return o;
            }
            if (depth > MaxDepth) return declared.IsValueType ? Activator.CreateInstance(declared) : null;
            if (declared.IsArray)
            {
                Type et = declared.GetElementType();
                Array src = value as Array;
                Array dst = Array.CreateInstance(et, src?.Length ?? 0);
                for (int i = 0; i < dst.Length; i++) dst.SetValue(CopyValue(src.GetValue(i), et, map, depth + 1, reference), i);
                return dst;
            }
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = declared.GetGenericArguments()[0];
                IList dst = (IList)Activator.CreateInstance(declared);
                if (value is IList src)
                {
                    foreach (object item in src) dst.Add(CopyValue(item, et, map, depth + 1, reference));
                }
                return dst;
            }
            if (declared.IsValueType)
            {
                if (value == null) return Activator.CreateInstance(declared);
                if (Of(declared).Length == 0) return value;
                object copy = Activator.CreateInstance(declared);
                CopyFields(value, copy, map, depth);
                return copy;
            }
            if (reference)
            {
                if (value == null) return null;
                object copyRef = CreateInstance(value.GetType());
                CopyFields(value, copyRef, map, depth);
                return copyRef;
            }
            if (!IsSerializableType(declared, false)) return value;
            // The copy is made as the runtime type of the value, and CopyFields reads that type's
            // fields, so a derived instance in a plain field stays derived. Without
            // SerializeReference, Unity serializes such a field by its declared type and drops the
            // derived part.
            Type actual = value?.GetType() ?? declared;
            object result = CreateInstance(actual);
            if (value != null) CopyFields(value, result, map, depth);
            return result;
        }
    }
}
