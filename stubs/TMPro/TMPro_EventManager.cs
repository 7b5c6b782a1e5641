// Stand-in for TextMeshPro (TMPro): TMPro_EventManager and FastAction (text-changed notifications really raised).
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        private readonly LinkedList<Action<A>> delegates = new LinkedList<Action<A>>();
        private readonly Dictionary<Action<A>, LinkedListNode<Action<A>>> lookup = new Dictionary<Action<A>, LinkedListNode<Action<A>>>();

        public void Add(Action<A> rhs)
        {
            if (lookup.ContainsKey(rhs))
            {
                return;
            }
            lookup[rhs] = delegates.AddLast(rhs);
        }

        public void Remove(Action<A> rhs)
        {
            if (lookup.TryGetValue(rhs, out LinkedListNode<Action<A>> node))
            {
                lookup.Remove(rhs);
                delegates.Remove(node);
            }
        }

        public void Call(A a)
        {
            LinkedListNode<Action<A>> node = delegates.First;
            while (node != null)
            {
                LinkedListNode<Action<A>> next = node.Next;
                node.Value(a);
                node = next;
            }
        }
    }

    /// <summary>
    /// Only the text-changed event exists in this stub; TextMeshPro's TMPro_EventManager also
    /// raises events for material, font, sprite and other property changes.
    /// </summary>
    public static class TMPro_EventManager
    {
        /// <summary>
        /// Raised with the text component each time its mesh is regenerated.
        /// </summary>
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();

        public static void ON_TEXT_CHANGED(UnityEngine.Object obj)
        {
            TEXT_CHANGED_EVENT.Call(obj);
        }
    }
}
