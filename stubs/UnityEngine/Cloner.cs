// Stand-in for the Unity engine (UnityEngine): Object.Instantiate. A GameObject is copied with its whole tree and its
// components' serialized fields; references to objects inside the copied tree point to the copies, others stay.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldPositionStays, position, rotation, null);
                case Component c:
                    if (c.m_GameObject == null) throw new ArgumentException("The Object you want to instantiate is null.");
                    Component result = null;
                    CloneGameObject(c.m_GameObject, parent, worldPositionStays, position, rotation, map => result = (Component)map[c]);
                    return result;
                case ScriptableObject so:
                    return CloneScriptableObject(so);
                default:
                    return CloneOther(original);
            }
        }

        static Dictionary<Object, Object> NewMap() => new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation,
            Action<Dictionary<Object, Object>> onMapped)
        {
            Dictionary<Object, Object> map = NewMap();
            List<(Component src, Component dst)> pairs = new List<(Component, Component)>();
            GameObject root = CopyTree(src, map, pairs);
            foreach (var (s, d) in pairs) SerializedFields.CopyFields(s, d, map);
            root.m_Name = src.m_Name + "(Clone)";
            onMapped?.Invoke(map);

            // Place the copy.
            Transform rt = root.m_Transform;
            Transform st = src.m_Transform;
            Vector3 worldPos = st.position;
            Quaternion worldRot = st.rotation;
            if (parent != null) Link(rt, parent);
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldPositionStays)
            {
                rt.position = worldPos;
                rt.rotation = worldRot;
                if (st.m_Parent == null && parent == null && st.m_HasEulerHint)
                {
                    rt.m_LocalEulerHint = st.m_LocalEulerHint;
                    rt.m_HasEulerHint = true;
                }
            }
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return root;
        }

        // Makes the GameObjects and components of the tree (no lifecycle yet) and records them in map.
        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject dst = new GameObject(src.m_Name, false);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.m_Tag = src.m_Tag;
            dst.m_Layer = src.m_Layer;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;

            Transform st = src.m_Transform;
            if (st.GetType() != typeof(Transform)) Lifecycle.ReplaceTransform(dst, st.GetType());
            Transform dt = dst.m_Transform;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            dt.m_LocalEulerHint = st.m_LocalEulerHint;
            dt.m_HasEulerHint = st.m_HasEulerHint;
            map[st] = dt;
            pairs.Add((st, dt));

            foreach (Component c in src.m_Components)
            {
                if (c == st || c.m_Destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                copy.hideFlags = c.hideFlags;
                Lifecycle.Attach(dst, copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }

            foreach (Transform child in st.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject childCopy = CopyTree(child.m_GameObject, map, pairs);
                Link(childCopy.m_Transform, dt);
            }
            return dst;
        }

        // Puts child under parent keeping its local pose, without lifecycle messages.
        internal static void Link(Transform child, Transform parent)
        {
            if (child.m_Parent != null) child.m_Parent.m_Children.Remove(child);
            else Lifecycle.RootOrderRemove(child.m_GameObject);
            child.m_Parent = parent;
            parent.m_Children.Add(child);
        }

        static ScriptableObject CloneScriptableObject(ScriptableObject src)
        {
            ScriptableObject dst = ScriptableObject.CreateUninitialized(src.GetType());
            Dictionary<Object, Object> map = NewMap();
            map[src] = dst;
            SerializedFields.CopyFields(src, dst, map);
            dst.m_Name = src.m_Name + "(Clone)";
            dst.hideFlags = src.hideFlags;
            dst.Wake();
            return dst;
        }

        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Other engine objects (sprites, materials, text assets, ...): a field-by-field copy.
        static Object CloneOther(Object src)
        {
            // MemberwiseClone copies shallowly, so arrays and other reference-type fields stay
            // shared between the copy and the original, whereas an asset instantiated in Unity
            // holds its own data.
            Object dst = (Object)s_MemberwiseClone.Invoke(src, null);
            dst.m_InstanceID = Object.NextInstanceID();
            dst.m_Name = src.m_Name + "(Clone)";
            return dst;
        }
    }
}
