// Stand-in for the Unity engine (UnityEngine): Resources reads the assets under data/ (see /work/tools/ASSETS.md):
// <path>.json holds a ScriptableObject or a prefab, other files are text assets or blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset => m_Asset;
    }

    public static class Resources
    {
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            return DataAssets.Load(path, systemTypeInstance ?? typeof(Object));
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in DataAssets.LoadAll(path, typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance) => DataAssets.LoadAll(path, systemTypeInstance ?? typeof(Object)).ToArray();

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        /// <summary>
        /// Unlike Unity, where the load runs in the background and the request finishes later, this
        /// stub loads the asset synchronously and marks the request complete before returning it.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest();
            r.m_Asset = Load(path, type);
            r.Complete();
            return r;
        }

        // Every object of the type that exists, inactive ones and loaded assets included; for ScriptableObject types
        // the matching assets under data/ are loaded first.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in FindObjectsOfTypeAll(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type)) DataAssets.LoadAllOfType(type);
            List<Object> list = new List<Object>(Lifecycle.FindObjects(type, true));
            foreach (Object asset in DataAssets.LoadedPrefabs())
            {
                if (type.IsInstanceOfType(asset)) list.Add(asset);
                if (asset is GameObject go && (typeof(Component).IsAssignableFrom(type) || type.IsInterface))
                {
                    list.AddRange(go.GetComponentsInChildren(type, true));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// The body is empty, so nothing is released; in Unity the asset is unloaded from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }

        /// <summary>
        /// Unlike Unity, this frees nothing, and the operation is already complete when returned.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }

        internal static void ClearCache() => DataAssets.Clear();
    }
}
