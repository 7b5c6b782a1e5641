// Stand-in for the Unity engine (UnityEngine): the objects that exist and their lifecycle messages
// (Awake/OnEnable at add or activation time, Start before the first Update, OnDisable/OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<GameObject> s_Roots = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Scripts = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        static readonly List<(Object obj, double time)> s_DestroyQueue = new List<(Object, double)>();
        static int s_DeadObjects, s_DeadScripts;

        // ---- registry ----

        public static void Register(GameObject go)
        {
            EngineLoop.EnsureInitialized();
            s_Objects.Add(go);
            s_Roots.Add(go);
        }

        public static IEnumerable<GameObject> AllGameObjects()
        {
            GameObject[] snapshot = s_Objects.ToArray();
            foreach (GameObject go in snapshot)
            {
                if (!go.m_Destroyed) yield return go;
            }
        }

        public static List<GameObject> Roots() => s_Roots;

        public static void RootOrderAdd(GameObject go)
        {
            if (!go.m_IsAsset && !go.m_Destroyed) s_Roots.Add(go);
        }

        public static void RootOrderRemove(GameObject go) => s_Roots.Remove(go);
        public static int RootIndex(GameObject go) => s_Roots.IndexOf(go);

        public static void RootOrderMove(GameObject go, int index)
        {
            if (!s_Roots.Remove(go)) return;
            s_Roots.Insert(Mathf.Clamp(index, 0, s_Roots.Count), go);
        }

        public static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (ScriptableObject so in s_ScriptableObjects.ToArray())
                {
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) yield return so;
                }
                if (type != typeof(Object)) yield break;
            }
            bool wantGameObjects = type == typeof(GameObject) || type == typeof(Object);
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantGameObjects) yield return go;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // ---- adding components ----

        public static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a concrete Component type.");
                return null;
            }
            if (go.m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.m_Transform)) return go.m_Transform;
                return ReplaceTransform(go, type);
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                foreach (Component existing in go.m_Components)
                {
                    if (existing.GetType() == type)
                    {
                        Debug.LogError("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                        return null;
                    }
                }
            }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (required == null || required.IsAbstract || go.GetComponent(required) != null) continue;
                    AddComponent(go, required);
                }
            }
            Component comp = (Component)Activator.CreateInstance(type, true);
            Attach(go, comp);
            if (comp is MonoBehaviour mb && go.activeInHierarchy) AwakeAndEnable(mb);
            return comp;
        }

        // Adds a component without running its lifecycle (copies and loaded prefabs).
        internal static void Attach(GameObject go, Component comp)
        {
            comp.m_GameObject = go;
            go.m_Components.Add(comp);
            comp.OnAttached();
        }

        internal static Component ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            Transform t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            foreach (Transform c in old.m_Children)
            {
                c.m_Parent = t;
                t.m_Children.Add(c);
            }
            old.m_Children.Clear();
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            old.m_Destroyed = true;
            t.OnAttached();
            return t;
        }

        // ---- activation ----

        internal static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            MessageTable table = mb.Table;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                s_Scripts.Add(mb);
                Messages.Invoke(table.Awake, mb);
                if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled && !mb.m_EnabledState)
            {
                mb.m_EnabledState = true;
                Messages.Invoke(table.OnEnable, mb);
                QueueStart(mb);
            }
        }

        static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_Started || mb.m_StartQueued) return;
            mb.m_StartQueued = true;
            s_StartQueue.Add(mb);
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_EnabledState) return;
            mb.m_EnabledState = false;
            Messages.Invoke(mb.Table.OnDisable, mb);
        }

        // The GameObject has just become active in the hierarchy.
        public static void Activate(GameObject go)
        {
            if (go.m_Destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_GameObject == go)
                {
                    AwakeAndEnable(mb);
                    if (!go.activeInHierarchy) return;
                }
                else if (c is Behaviour b) b.OnActiveChanged();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject);
            }
        }

        // The GameObject has just become inactive in the hierarchy.
        public static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
                else if (c is Behaviour b) b.OnActiveChanged();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf) Deactivate(child.m_GameObject);
            }
        }

        public static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb))
            {
                b.OnActiveChanged();
                return;
            }
            if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled) AwakeAndEnable(mb);
            else Disable(mb);
        }

        public static void ParentChanged(Transform t)
        {
            foreach (Component c in t.m_GameObject.m_Components) c.OnParentChanged();
        }

        // ---- the loop's passes ----

        public static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState) continue;
                    mb.m_Started = true;
                    object result = Messages.Invoke(mb.Table.Start, mb);
                    if (result is IEnumerator routine && !mb.m_Destroyed) Coroutines.Start(mb, routine, "Start");
                }
            }
        }

        public enum Pass
        {
            FixedUpdate,
            Update,
            LateUpdate
        }

        public static void Run(Pass pass)
        {
            // Scripts run in the order they first awoke, while Unity orders them by the project's
            // script execution order, including [DefaultExecutionOrder], which this pass does not
            // consult.
            MonoBehaviour[] scripts = s_Scripts.ToArray();
            foreach (MonoBehaviour mb in scripts)
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_EnabledState) continue;
                MessageTable table = mb.Table;
                MessageMethod m = pass == Pass.Update ? table.Update : pass == Pass.FixedUpdate ? table.FixedUpdate : table.LateUpdate;
                if (m != null) Messages.Invoke(m, mb);
            }
        }

        public static void ApplicationQuit()
        {
            foreach (MonoBehaviour mb in s_Scripts.ToArray())
            {
                if (!mb.m_Destroyed) Messages.Invoke(mb.Table.OnApplicationQuit, mb);
            }
        }

        public static IEnumerable<MonoBehaviour> Scripts() => s_Scripts;

        // ---- destruction ----

        public static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            s_DestroyQueue.Add((obj, Time.s_Time + Math.Max(0f, t)));
        }

        // Destroys what is due; OnDestroy may destroy more, which goes too.
        public static void ProcessDestroyQueue()
        {
            while (true)
            {
                List<Object> due = null;
                for (int i = 0; i < s_DestroyQueue.Count; i++)
                {
                    if (s_DestroyQueue[i].time <= Time.s_Time)
                    {
                        (due ??= new List<Object>()).Add(s_DestroyQueue[i].obj);
                        s_DestroyQueue.RemoveAt(i);
                        i--;
                    }
                }
                if (due == null) break;
                foreach (Object o in due) DestroyNow(o);
            }
            Compact();
        }

        public static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    so.DestroyAsset();
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void CollectTree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectTree(child.m_GameObject, list);
        }

        static void DestroyGameObject(GameObject root)
        {
            List<GameObject> tree = new List<GameObject>();
            CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) Disable(mb);
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) EndScript(mb);
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    c.m_Destroyed = true;
                    c.OnDetached();
                }
                go.m_Destroyed = true;
                s_DeadObjects++;
            }
            Transform t = root.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else s_Roots.Remove(root);
        }

        // Stops a script's coroutines and invokes and calls its OnDestroy.
        static void EndScript(MonoBehaviour mb)
        {
            Coroutines.StopAll(mb);
            Invoker.Cancel(mb, null);
            if (mb.m_Awoken)
            {
                s_DeadScripts++;
                Messages.Invoke(mb.Table.OnDestroy, mb);
            }
            mb.m_DestroyCts?.Cancel();
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                EndScript(mb);
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            c.OnDetached();
        }

        static void Compact()
        {
            if (s_DeadObjects > 64 || s_DeadObjects > s_Objects.Count / 4)
            {
                s_Objects.RemoveAll(go => go.m_Destroyed);
                s_DeadObjects = 0;
            }
            if (s_DeadScripts > 64 || s_DeadScripts > s_Scripts.Count / 4)
            {
                s_Scripts.RemoveAll(mb => mb.m_Destroyed);
                s_DeadScripts = 0;
            }
        }

        // Destroys every GameObject (Application.Quit), each tree from its root.
        public static void DestroyObjects()
        {
            // As when Unity unloads a scene: every object is disabled first, then each is destroyed.
            List<GameObject> all = new List<GameObject>();
            foreach (GameObject go in s_Roots.ToArray()) CollectTree(go, all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) Disable(mb);
                }
            }
            foreach (GameObject go in s_Roots.ToArray()) DestroyNow(go);
            foreach (GameObject go in s_Objects.ToArray()) DestroyNow(go);
        }

        // Destroys every object (EngineLoop.Reset).
        public static void DestroyAll()
        {
            DestroyObjects();
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray()) DestroyNow(so);
            s_Objects.Clear();
            s_Roots.Clear();
            s_Scripts.Clear();
            s_StartQueue.Clear();
            s_ScriptableObjects.Clear();
            s_DestroyQueue.Clear();
            s_DeadObjects = s_DeadScripts = 0;
        }

        public static bool SendMessage(GameObject go, string methodName, object value)
        {
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                MessageMethod m = Messages.Find(mb.GetType(), methodName, 1);
                if (m == null) continue;
                received = true;
                Messages.Invoke(m, mb, value);
            }
            return received;
        }
    }
}
