// Stand-in for the Unity engine (UnityEngine.Pool): ListPool and the pooled-object handle.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn;
        readonly Action<T> m_Release;

        internal PooledObject(T value, Action<T> release)
        {
            m_ToReturn = value;
            m_Release = release;
        }

        void IDisposable.Dispose() => m_Release(m_ToReturn);
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> s_Pool = new Stack<TCollection>();

        public static TCollection Get()
        {
            lock (s_Pool) return s_Pool.Count > 0 ? s_Pool.Pop() : new TCollection();
        }

        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = Get();
            return new PooledObject<TCollection>(value, Release);
        }

        /// <summary>
        /// Releasing the same collection twice pushes it onto the stack twice in this stub, so two
        /// later Get calls can return one shared instance; Unity's pool checks for an element
        /// already in the pool and throws instead.
        /// </summary>
        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            lock (s_Pool) s_Pool.Push(toRelease);
        }
    }

    public class ListPool<T> : CollectionPool<List<T>, T>
    {
    }
}
