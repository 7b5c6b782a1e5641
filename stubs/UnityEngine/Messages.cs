// Stand-in for the Unity engine (UnityEngine): finds a script's messages (Awake, Update, ...) by name, as Unity does,
// private ones and those of base classes included, and calls them through compiled delegates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class MessageMethod
    {
        public MethodInfo Method;
        public int ParamCount;
        public Func<object, object, object> Call;
    }

    // The standard messages of one script type.
    internal sealed class MessageTable
    {
        public MessageMethod Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public MessageMethod OnTriggerEnter2D, OnTriggerStay2D, OnTriggerExit2D;
        public MessageMethod OnCollisionEnter2D, OnCollisionStay2D, OnCollisionExit2D;
    }

    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MessageMethod> s_Methods = new Dictionary<(Type, string), MessageMethod>();
        static readonly Dictionary<Type, MessageTable> s_Tables = new Dictionary<Type, MessageTable>();

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static bool IsEngineBase(Type t)
        {
            return t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);
        }

        public static MessageTable Table(Type type)
        {
            lock (s_Tables)
            {
                if (s_Tables.TryGetValue(type, out MessageTable table)) return table;
                table = new MessageTable
                {
                    Awake = Find(type, "Awake", 0),
                    OnEnable = Find(type, "OnEnable", 0),
                    Start = Find(type, "Start", 0),
                    Update = Find(type, "Update", 0),
                    FixedUpdate = Find(type, "FixedUpdate", 0),
                    LateUpdate = Find(type, "LateUpdate", 0),
                    OnDisable = Find(type, "OnDisable", 0),
                    OnDestroy = Find(type, "OnDestroy", 0),
                    OnApplicationQuit = Find(type, "OnApplicationQuit", 0),
                    OnTriggerEnter2D = Find(type, "OnTriggerEnter2D", 1),
                    OnTriggerStay2D = Find(type, "OnTriggerStay2D", 1),
                    OnTriggerExit2D = Find(type, "OnTriggerExit2D", 1),
                    OnCollisionEnter2D = Find(type, "OnCollisionEnter2D", 1),
                    OnCollisionStay2D = Find(type, "OnCollisionStay2D", 1),
                    OnCollisionExit2D = Find(type, "OnCollisionExit2D", 1),
                };
                s_Tables[type] = table;
                return table;
            }
        }

        // maxParams: 0 = only parameterless; 1 = one parameter or none (Unity accepts both).
        public static MessageMethod Find(Type type, string name, int maxParams)
        {
            lock (s_Methods)
            {
                var key = (type, name + "/" + maxParams);
                if (s_Methods.TryGetValue(key, out MessageMethod found)) return found;
                found = null;
                for (Type t = type; !IsEngineBase(t) && found == null; t = t.BaseType)
                {
                    MethodInfo best = null;
                    foreach (MethodInfo m in t.GetMethods(Flags))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        int n = m.GetParameters().Length;
                        if (n > maxParams) continue;
                        if (best == null || n > best.GetParameters().Length) best = m;
                    }
                    if (best != null) found = Compile(best);
                }
                s_Methods[key] = found;
                return found;
            }
        }

        static MessageMethod Compile(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            ParameterExpression target = Expression.Parameter(typeof(object), "target");
            ParameterExpression arg = Expression.Parameter(typeof(object), "arg");
            Expression instance = Expression.Convert(target, m.DeclaringType);
            Expression[] args = ps.Length == 0 ? Array.Empty<Expression>() : new Expression[] { ConvertArg(arg, ps[0].ParameterType) };
            Expression call = Expression.Call(instance, m, args);
            Expression body = m.ReturnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null, typeof(object)))
                : (Expression)Expression.Convert(call, typeof(object));
            Func<object, object, object> fn;
            try
            {
                fn = Expression.Lambda<Func<object, object, object>>(body, target, arg).Compile();
            }
            catch (Exception)
            {
                // If the compiled delegate can't be built, this fallback calls the message through
                // reflection. Reflection wraps any exception the message throws in a
                // TargetInvocationException, so Invoke then logs that wrapper, whereas Unity logs
                // the exception the script itself threw.
                fn = (t, a) => m.Invoke(t, ps.Length == 0 ? null : new[] { a });
            }
            return new MessageMethod { Method = m, ParamCount = ps.Length, Call = fn };
        }

        static Expression ConvertArg(ParameterExpression arg, Type type)
        {
            if (type.IsValueType)
            {
                return Expression.Condition(Expression.Equal(arg, Expression.Constant(null)), Expression.Default(type), Expression.Convert(arg, type));
            }
            return Expression.Convert(arg, type);
        }

        // Calls a message; an exception is logged, as Unity does, and the loop goes on.
        public static object Invoke(MessageMethod method, object target, object arg = null)
        {
            if (method == null) return null;
            try
            {
                return method.Call(target, arg);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }

        public static IEnumerator CallForEnumerator(MonoBehaviour target, string methodName, object value)
        {
            MessageMethod m = Find(target.GetType(), methodName, 1);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.Method.ReturnType)) return null;
            return m.Call(target, value) as IEnumerator;
        }
    }
}
