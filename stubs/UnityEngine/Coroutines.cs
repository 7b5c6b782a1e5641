// Stand-in for the Unity engine (UnityEngine): the coroutine scheduler and Invoke/InvokeRepeating.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Coroutines
    {
        internal enum Wait
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate,
            Operation,
            Coroutine
        }

        static readonly List<Coroutine> s_Active = new List<Coroutine>();
        internal static long s_FixedStep;

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(owner, routine, methodName);
            s_Active.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine until it waits for something or ends.
        static void Advance(Coroutine c)
        {
            c.m_Wait = Wait.None;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0)
                {
                    Finish(c);
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        WaitFrame(c, Wait.NextFrame);
                        return;
                    case WaitForSeconds wfs:
                        WaitFrame(c, Wait.Seconds);
                        c.m_WaitUntil = Time.s_Time + wfs.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        WaitFrame(c, Wait.EndOfFrame);
                        return;
                    case WaitForFixedUpdate _:
                        WaitFrame(c, Wait.FixedUpdate);
                        c.m_WaitFixedStep = s_FixedStep;
                        return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = Wait.Coroutine;
                        (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        WaitFrame(c, Wait.Operation);
                        c.m_WaitOperation = op;
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    default:
                        WaitFrame(c, Wait.NextFrame);
                        return;
                }
            }
        }

        static void WaitFrame(Coroutine c, Wait wait)
        {
            c.m_Wait = wait;
            c.m_WaitFrame = Time.s_FrameCount;
            c.m_WaitPhase = EngineLoop.s_Phase;
        }

        static void Finish(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            List<Coroutine> waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null) return;
            foreach (Coroutine w in waiters)
            {
                if (!w.m_Done && w.m_Wait == Wait.Coroutine) Advance(w);
            }
        }

        static bool OwnerGone(Coroutine c)
        {
            if (!c.m_Owner.m_Destroyed) return false;
            Finish(c);
            return true;
        }

        // After Update: yield null, WaitForSeconds, operations.
        public static void ResumeUpdate()
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done || OwnerGone(c)) continue;
                switch (c.m_Wait)
                {
                    case Wait.NextFrame:
                        if (Time.s_FrameCount > c.m_WaitFrame) Advance(c);
                        break;
                    case Wait.Seconds:
                        if (Time.s_FrameCount > c.m_WaitFrame && Time.s_Time >= c.m_WaitUntil) Advance(c);
                        break;
                    case Wait.Operation:
                        if (c.m_WaitOperation.isDone) Advance(c);
                        break;
                }
            }
            s_Active.RemoveAll(c => c.m_Done);
        }

        public static void ResumeFixedUpdate()
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done || OwnerGone(c)) continue;
                if (c.m_Wait == Wait.FixedUpdate && s_FixedStep > c.m_WaitFixedStep) Advance(c);
            }
        }

        public static void ResumeEndOfFrame()
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Done || OwnerGone(c)) continue;
                if (c.m_Wait != Wait.EndOfFrame) continue;
                if (c.m_WaitFrame < Time.s_FrameCount || (c.m_WaitFrame == Time.s_FrameCount && c.m_WaitPhase < EngineLoop.Phase.EndOfFrame)) Advance(c);
            }
        }

        public static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null || routine.m_Owner != owner) return;
            Finish(routine);
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Owner == owner && !c.m_Done && c.m_Routine == routine) Finish(c);
            }
        }

        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Owner == owner && !c.m_Done && c.m_MethodName == methodName) Finish(c);
            }
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Active.ToArray())
            {
                if (c.m_Owner == owner && !c.m_Done) Finish(c);
            }
        }

        public static void Clear() => s_Active.Clear();
    }

    internal static class Invoker
    {
        sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();

        public static void Add(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            if (repeatRate == 0f)
            {
                Debug.LogError("Invoke repeat rate has to be larger than 0.00001F");
                return;
            }
            s_Entries.Add(new Entry { Owner = owner, Method = methodName, Due = Time.s_Time + Math.Max(0f, time), Repeat = repeatRate });
        }

        public static void Cancel(MonoBehaviour owner, string methodName)
        {
            foreach (Entry e in s_Entries)
            {
                if (e.Owner == owner && (methodName == null || e.Method == methodName)) e.Cancelled = true;
            }
        }

        public static bool IsInvoking(MonoBehaviour owner, string methodName)
        {
            foreach (Entry e in s_Entries)
            {
                if (!e.Cancelled && e.Owner == owner && (methodName == null || e.Method == methodName)) return true;
            }
            return false;
        }

        public static void Run()
        {
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled || e.Due > Time.s_Time) continue;
                if (e.Owner.m_Destroyed)
                {
                    e.Cancelled = true;
                    continue;
                }
                MessageMethod m = Messages.Find(e.Owner.GetType(), e.Method, 0);
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else e.Cancelled = true;
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                    continue;
                }
                Messages.Invoke(m, e.Owner);
            }
            s_Entries.RemoveAll(e => e.Cancelled);
        }

        public static void Clear() => s_Entries.Clear();
    }
}
