// Stand-in for the Unity engine (UnityEngine): finds a type by its name among the loaded assemblies (asset "$type" names).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class TypeResolver
    {
        static readonly Dictionary<string, Type> s_Cache = new Dictionary<string, Type>();

        public static Type Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(name, out Type cached)) return cached;
                Type found = Search(name) ?? Search(name.Replace('.', '+'));
                // A miss is not kept: an assembly loaded later may hold the type.
                if (found != null) s_Cache[name] = found;
                return found;
            }
        }

        static Type Search(string name)
        {
            Type bySimpleName = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                Type t = asm.GetType(name, false);
                if (t != null) return t;
                if (bySimpleName != null) continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, x => x != null);
                }
                foreach (Type x in types)
                {
                    if (x.Name == name || (x.FullName != null && x.FullName.Replace('+', '.') == name))
                    {
                        bySimpleName = x;
                        break;
                    }
                }
            }
            return bySimpleName;
        }
    }
}
