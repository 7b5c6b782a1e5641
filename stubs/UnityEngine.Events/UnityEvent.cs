// Stand-in for the Unity engine (UnityEngine.Events): UnityAction delegates and UnityEvent with listeners really invoked,
// the persistent calls kept with the event (set in the editor; in assets: /work/tools/ASSETS.md) first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>
    /// Holds the persistent calls (serialized with the event, so a copied object keeps them, their
    /// targets inside the copied tree remapped) and the runtime listeners. As in Unity, listeners
    /// added at run time are not serialized, so a copied object starts with none of them.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField]
        private List<PersistentCall> m_Calls = new List<PersistentCall>();
        [NonSerialized]
        private List<Delegate> m_RuntimeCalls = new List<Delegate>();

        protected void AddCall(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            RuntimeCalls.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            // Unity removes every registration of the same target and method.
            RuntimeCalls.RemoveAll(c => c.Equals(call));
        }

        /// <summary>
        /// Removes the runtime listeners; the persistent calls stay, as in Unity.
        /// </summary>
        public void RemoveAllListeners()
        {
            RuntimeCalls.Clear();
        }

        public int GetListenerCount()
        {
            return RuntimeCalls.Count;
        }

        /// <summary>
        /// As Unity does, the persistent calls run first, in their order; then a snapshot of the
        /// runtime listeners is taken, so listeners added or removed while invoking take effect on
        /// the next call.
        /// </summary>
        protected Delegate[] InvokePersistentAndGetCalls(params object[] args)
        {
            if (m_Calls != null && m_Calls.Count > 0)
            {
                foreach (PersistentCall call in m_Calls.ToArray())
                {
                    call?.Invoke(args);
                }
            }
            return RuntimeCalls.ToArray();
        }

        private List<Delegate> RuntimeCalls
        {
            get
            {
                if (m_RuntimeCalls == null)
                {
                    m_RuntimeCalls = new List<Delegate>();
                }
                return m_RuntimeCalls;
            }
        }
    }

    public enum PersistentListenerMode
    {
        EventDefined,
        Void,
        Object,
        Int,
        Float,
        String,
        Bool
    }

    /// <summary>
    /// The argument a persistent call passes (its mode says which one).
    /// </summary>
    [Serializable]
    public class ArgumentCache
    {
        [SerializeField]
        private Object m_ObjectArgument;
        [SerializeField]
        private int m_IntArgument;
        [SerializeField]
        private float m_FloatArgument;
        [SerializeField]
        private string m_StringArgument = "";
        [SerializeField]
        private bool m_BoolArgument;

        public Object unityObjectArgument { get => m_ObjectArgument; set => m_ObjectArgument = value; }
        public int intArgument { get => m_IntArgument; set => m_IntArgument = value; }
        public float floatArgument { get => m_FloatArgument; set => m_FloatArgument = value; }
        public string stringArgument { get => m_StringArgument; set => m_StringArgument = value; }
        public bool boolArgument { get => m_BoolArgument; set => m_BoolArgument = value; }
    }

    /// <summary>
    /// One call set in the editor: a target object, the name of a method of it or of one of its
    /// components ("ComponentType.Method"; "GameObject.SetActive" for the object itself) and the
    /// argument, if any, it is called with. In an asset: {"target": "#Path", "method": "Type.Method",
    /// "arg": 1}; "arg" is a number, a bool, a text or an object reference ("@Asset", "#Path").
    /// </summary>
    [Serializable]
    public class PersistentCall : IAssetKeyReader
    {
        [SerializeField]
        private Object m_Target;
        [SerializeField]
        private string m_Method = "";
        [SerializeField]
        private PersistentListenerMode m_Mode = PersistentListenerMode.EventDefined;
        [SerializeField]
        private ArgumentCache m_Arguments = new ArgumentCache();

        public Object target => m_Target;
        public string methodName => m_Method;

        bool IAssetKeyReader.ReadKey(string key, JToken value, Func<JToken, Type, object> read)
        {
            if (key != "arg")
            {
                return false;
            }
            m_Arguments = new ArgumentCache();
            switch (value.Type)
            {
                case JTokenType.Boolean:
                    m_Mode = PersistentListenerMode.Bool;
                    m_Arguments.boolArgument = (bool)value;
                    break;
                case JTokenType.Integer:
                    m_Mode = PersistentListenerMode.Int;
                    m_Arguments.intArgument = (int)value;
                    break;
                case JTokenType.Float:
                    m_Mode = PersistentListenerMode.Float;
                    m_Arguments.floatArgument = (float)value;
                    break;
                case JTokenType.Null:
                    m_Mode = PersistentListenerMode.Object;
                    break;
                default:
                    string text = value.Type == JTokenType.String ? (string)value : null;
                    if (text != null && text.StartsWith("@"))
                    {
                        // An asset is loaded as the parameter's type when called (a sprite, a clip, ...).
                        m_Mode = PersistentListenerMode.Object;
                        m_Arguments.stringArgument = text.Substring(1);
                    }
                    else if (text != null && text.StartsWith("#"))
                    {
                        m_Mode = PersistentListenerMode.Object;
                        m_Arguments.unityObjectArgument = (Object)read(value, typeof(Object));
                    }
                    else
                    {
                        m_Mode = PersistentListenerMode.String;
                        m_Arguments.stringArgument = text ?? value.ToString(Newtonsoft.Json.Formatting.None);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Calls the method on the target (skipped, as in Unity, once the target is destroyed).
        /// Without an argument of its own, a method taking the event's arguments gets them, else one
        /// taking none is called.
        /// </summary>
        internal void Invoke(object[] eventArgs)
        {
            if (m_Target == null || string.IsNullOrEmpty(m_Method))
            {
                return;
            }
            object target = m_Target;
            string name = m_Method;
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                Type type = TypeResolver.Find(name.Substring(0, dot));
                name = name.Substring(dot + 1);
                target = TargetOfType(m_Target, type);
                if (target == null)
                {
                    Debug.LogWarning("Persistent call " + m_Method + ": " + m_Target.name + " has no " + m_Method.Substring(0, dot) + ".");
                    return;
                }
            }
            MethodInfo method = FindMethod(target.GetType(), name, eventArgs ?? Array.Empty<object>(), out object[] args);
            if (method == null)
            {
                Debug.LogWarning("Persistent call " + m_Method + ": no method " + name + " on " + target.GetType().Name + " that fits.");
                return;
            }
            try
            {
                method.Invoke(method.IsStatic ? null : target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static object TargetOfType(Object target, Type type)
        {
            if (type == null)
            {
                return null;
            }
            if (type.IsInstanceOfType(target))
            {
                return target;
            }
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null)
            {
                return null;
            }
            if (type == typeof(GameObject))
            {
                return go;
            }
            return typeof(Component).IsAssignableFrom(type) || type.IsInterface ? go.GetComponent(type) : null;
        }

        // The method by name on the type or its bases: one parameter the call's own argument fits;
        // or (no argument of its own) the event's arguments, else none.
        private MethodInfo FindMethod(Type type, string name, object[] eventArgs, out object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            bool own = m_Mode != PersistentListenerMode.EventDefined && m_Mode != PersistentListenerMode.Void;
            bool eventDefined = m_Mode == PersistentListenerMode.EventDefined && eventArgs.Length > 0;
            foreach (bool withEventArgs in eventDefined ? new[] { true, false } : new[] { false })
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(flags))
                    {
                        if (m.Name != name || m.ContainsGenericParameters)
                        {
                            continue;
                        }
                        ParameterInfo[] p = m.GetParameters();
                        if (own)
                        {
                            if (p.Length == 1 && TryArgument(p[0].ParameterType, out object value))
                            {
                                args = new[] { value };
                                return m;
                            }
                        }
                        else if (withEventArgs ? p.Length == eventArgs.Length && Fits(p, eventArgs) : p.Length == 0)
                        {
                            args = withEventArgs ? eventArgs : Array.Empty<object>();
                            return m;
                        }
                    }
                }
            }
            args = null;
            return null;
        }

        private static bool Fits(ParameterInfo[] p, object[] values)
        {
            for (int i = 0; i < p.Length; i++)
            {
                Type t = p[i].ParameterType;
                if (values[i] == null ? t.IsValueType : !t.IsInstanceOfType(values[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // The call's argument as a value of the parameter's type, if it can be one.
        private bool TryArgument(Type type, out object value)
        {
            value = null;
            try
            {
                switch (m_Mode)
                {
                    case PersistentListenerMode.Object:
                        Object o = m_Arguments.unityObjectArgument;
                        if (!typeof(Object).IsAssignableFrom(type) && !type.IsInterface)
                        {
                            return false;
                        }
                        if (o == null && !string.IsNullOrEmpty(m_Arguments.stringArgument))
                        {
                            o = DataAssets.Reference(m_Arguments.stringArgument, typeof(Object).IsAssignableFrom(type) ? type : typeof(Object));
                            value = o;
                            return o != null;
                        }
                        value = o == null || type.IsInstanceOfType(o) ? o : TargetOfType(o, type);
                        return o == null || value != null;
                    case PersistentListenerMode.Bool:
                        value = m_Arguments.boolArgument;
                        return type == typeof(bool);
                    case PersistentListenerMode.String:
                        if (type == typeof(string))
                        {
                            value = m_Arguments.stringArgument;
                        }
                        else if (type.IsEnum)
                        {
                            value = Enum.Parse(type, m_Arguments.stringArgument.Replace('|', ','), true);
                        }
                        return value != null;
                    default:
                        object number = m_Mode == PersistentListenerMode.Int ? (object)m_Arguments.intArgument : m_Arguments.floatArgument;
                        if (type.IsEnum)
                        {
                            value = Enum.ToObject(type, m_Arguments.intArgument);
                        }
                        else if (type.IsPrimitive && type != typeof(bool) && type != typeof(char))
                        {
                            value = Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
                        }
                        return value != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }
        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        public void Invoke()
        {
            foreach (Delegate d in InvokePersistentAndGetCalls())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in InvokePersistentAndGetCalls(arg0))
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveCall(call); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in InvokePersistentAndGetCalls(arg0, arg1))
            {
                ((UnityAction<T0, T1>)d)(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveCall(call); }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in InvokePersistentAndGetCalls(arg0, arg1, arg2))
            {
                ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
            }
        }
    }
}
