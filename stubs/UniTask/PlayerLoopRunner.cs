// Stand-in for UniTask (Cysharp.Threading.Tasks): the player-loop side. Pending delays and posted
// continuations run in UnityEngine.EngineLoop.AfterUpdate, once a frame.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    internal static class PlayerLoopRunner
    {
        private sealed class DelayItem
        {
            public UniTaskPromise Promise;
            public float Remaining;
            public bool IgnoreTimeScale;
            public CancellationToken CancellationToken;
            public int StartFrame;
        }

        private static readonly List<DelayItem> delays = new List<DelayItem>();
        private static readonly Queue<Action> posted = new Queue<Action>();
        private static readonly object gate = new object();
        private static Thread mainThread;
        private static bool hooked;

        /// <summary>
        /// The loop's thread: the one that ticks it (before the first tick, the first thread that
        /// used UniTask).
        /// </summary>
        public static bool IsMainThread => mainThread == null || Thread.CurrentThread == mainThread;

        public static void AddDelay(UniTaskPromise promise, float seconds, bool ignoreTimeScale, CancellationToken cancellationToken)
        {
            lock (gate)
            {
                delays.Add(new DelayItem { Promise = promise, Remaining = seconds, IgnoreTimeScale = ignoreTimeScale, CancellationToken = cancellationToken, StartFrame = Time.frameCount });
                Hook();
            }
        }

        public static void Post(Action continuation)
        {
            lock (gate)
            {
                posted.Enqueue(continuation);
                Hook();
            }
        }

        private static void Hook()
        {
            if (mainThread == null)
            {
                mainThread = Thread.CurrentThread;
            }
            if (!hooked)
            {
                hooked = true;
                EngineLoop.AfterUpdate += Run;
                EngineLoop.Resetting += Clear;
            }
        }

        /// <summary>
        /// The loop's reset drops what waits on it: pending delays and posted continuations.
        /// </summary>
        private static void Clear()
        {
            lock (gate)
            {
                delays.Clear();
                posted.Clear();
            }
        }

        /// <summary>
        /// One frame: delays count down by the frame's time and complete when they reach zero,
        /// then the posted continuations run. Delays added while this runs wait for the next frame.
        /// </summary>
        private static void Run()
        {
            mainThread = Thread.CurrentThread;
            DelayItem[] current;
            Action[] actions;
            lock (gate)
            {
                current = delays.ToArray();
                actions = posted.ToArray();
                posted.Clear();
            }
            foreach (DelayItem item in current)
            {
                bool done;
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Promise.TrySetCanceled();
                    done = true;
                }
                else if (item.StartFrame == Time.frameCount)
                {
                    // As in UniTask, the frame a delay starts in does not count toward it.
                    done = false;
                }
                else
                {
                    item.Remaining -= item.IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                    // A small tolerance keeps float sums (10 x 0.1 s) from costing an extra frame.
                    done = item.Remaining <= 1e-5f;
                }
                if (done)
                {
                    lock (gate)
                    {
                        delays.Remove(item);
                    }
                    item.Promise.TrySetResult();
                }
            }
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
