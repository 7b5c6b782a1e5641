// Stand-in for the Unity engine (UnityEngine): ScriptableObject (CreateInstance runs Awake and OnEnable).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Enabled;

        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(string className)
        {
            Type t = TypeResolver.Find(className);
            return t == null ? null : CreateInstance(t);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = CreateUninitialized(type);
            if (so == null) return null;
            so.Wake();
            return so;
        }

        // Made without Awake/OnEnable: the loader and the cloner fill the fields first, then call Wake.
        internal static ScriptableObject CreateUninitialized(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a concrete ScriptableObject type.");
                return null;
            }
            EngineLoop.EnsureInitialized();
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.s_ScriptableObjects.Add(so);
            return so;
        }

        internal void Wake()
        {
            MessageTable table = Messages.Table(GetType());
            Messages.Invoke(table.Awake, this);
            if (m_Destroyed) return;
            m_Enabled = true;
            Messages.Invoke(table.OnEnable, this);
        }

        internal void DestroyAsset()
        {
            MessageTable table = Messages.Table(GetType());
            if (m_Enabled)
            {
                m_Enabled = false;
                Messages.Invoke(table.OnDisable, this);
            }
            Messages.Invoke(table.OnDestroy, this);
            m_Destroyed = true;
            Lifecycle.s_ScriptableObjects.Remove(this);
        }
    }
}
