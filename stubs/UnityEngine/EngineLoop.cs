// Stand-in for the Unity engine (UnityEngine): the player loop. The start and the tests call Tick to run frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal enum Phase
        {
            Outside,
            Early,
            FixedUpdate,
            Update,
            LateUpdate,
            EndOfFrame,
            Destroy
        }

        internal static Phase s_Phase = Phase.Outside;

        // Start of a frame, after Time advanced (before Start and FixedUpdate).
        public static event Action EarlyUpdate;

        // After Update, Invoke and the coroutines, before LateUpdate (DOTween / UniTask hook here).
        public static event Action AfterUpdate;

        // After LateUpdate and the WaitForEndOfFrame coroutines, before the pending Destroy calls.
        public static event Action EndOfFrame;

        // At the start of Reset, before the objects are destroyed (libraries clear their own state here).
        public static event Action Resetting;

        public static bool IsTicking => s_Phase != Phase.Outside;

        // Runs one frame of deltaTime real seconds.
        public static void Tick(float deltaTime)
        {
            if (s_Phase != Phase.Outside) throw new InvalidOperationException("EngineLoop.Tick called from inside a frame.");
            EnsureInitialized();
            try
            {
                // What the start or a test destroyed between frames goes before this frame, as Unity's
                // end-of-frame pass would have taken it; it gets no further Update.
                Lifecycle.ProcessDestroyQueue();
                s_Phase = Phase.Early;
                AdvanceTime(deltaTime);
                Raise(EarlyUpdate);
                Lifecycle.RunStarts();

                s_Phase = Phase.FixedUpdate;
                RunFixedSteps();

                s_Phase = Phase.Update;
                Lifecycle.RunStarts();
                Lifecycle.Run(Lifecycle.Pass.Update);
                Invoker.Run();
                Coroutines.ResumeUpdate();
                Raise(AfterUpdate);

                s_Phase = Phase.LateUpdate;
                Lifecycle.Run(Lifecycle.Pass.LateUpdate);

                s_Phase = Phase.EndOfFrame;
                Coroutines.ResumeEndOfFrame();
                Raise(EndOfFrame);

                s_Phase = Phase.Destroy;
                Lifecycle.ProcessDestroyQueue();
                SceneManagement.SceneManager.ProcessPendingLoads();
                if (s_DestroyOnQuit)
                {
                    s_DestroyOnQuit = false;
                    Lifecycle.DestroyObjects();
                }
            }
            finally
            {
                s_Phase = Phase.Outside;
            }
        }

        static bool s_DestroyOnQuit;

        // Application.Quit: every object goes, now or, inside a frame, at its end.
        internal static void DestroyOnQuit()
        {
            if (IsTicking) s_DestroyOnQuit = true;
            else Lifecycle.DestroyObjects();
        }

        public static void Tick(int frames, float dt)
        {
            for (int i = 0; i < frames; i++) Tick(dt);
        }

        static void AdvanceTime(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_UnscaledTime += dt;
            // Realtime moves only by the deltaTime given to Tick, so it stays in step with the
            // scaled clocks; Unity's realtimeSinceStartup follows the wall clock.
            Time.s_Realtime += dt;
            float scaled = Math.Min(dt, Time.s_MaximumDeltaTime) * Time.s_TimeScale;
            Time.s_DeltaTime = scaled;
            Time.s_Time += scaled;
            Time.s_SmoothDeltaTime = Time.s_FrameCount == 1 ? scaled : Time.s_SmoothDeltaTime + (scaled - Time.s_SmoothDeltaTime) * 0.2f;
        }

        static void RunFixedSteps()
        {
            float step = Time.s_FixedDeltaTime;
            while (Time.s_FixedTime + step <= Time.s_Time + 1E-7)
            {
                Time.s_FixedTime += step;
                Time.s_FixedUnscaledTime += Time.fixedUnscaledDeltaTime;
                Time.s_InFixedTimeStep = true;
                try
                {
                    Lifecycle.RunStarts();
                    Lifecycle.Run(Lifecycle.Pass.FixedUpdate);
                    Physics2D.Step(step);
                    Coroutines.s_FixedStep++;
                    Coroutines.ResumeFixedUpdate();
                }
                finally
                {
                    Time.s_InFixedTimeStep = false;
                }
            }
        }

        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)a)();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // Destroys every object and resets Time and the engine's state (tests call it between cases).
        public static void Reset()
        {
            if (s_Phase != Phase.Outside) throw new InvalidOperationException("EngineLoop.Reset called from inside a frame.");
            Raise(Resetting);
            Lifecycle.DestroyAll();
            Coroutines.Clear();
            Invoker.Clear();
            Physics2D.ResetState();
            Resources.ClearCache();
            SceneManagement.SceneManager.ResetState();
            Time.Reset();
            Coroutines.s_FixedStep = 0;
            Application.s_QuitRequested = false;
            s_DestroyOnQuit = false;
        }

        // ---- [RuntimeInitializeOnLoadMethod] ----

        static bool s_Initialized;
        static readonly HashSet<Assembly> s_ScannedAssemblies = new HashSet<Assembly>();
        static readonly List<Assembly> s_LoadedLater = new List<Assembly>();

        // Runs the [RuntimeInitializeOnLoadMethod] methods of the loaded assemblies once, as Unity does at start;
        // assemblies loaded later get theirs at the next Tick. Called by Tick and when the first GameObject is made.
        public static void Initialize() => EnsureInitialized();

        internal static void EnsureInitialized()
        {
            if (!s_Initialized)
            {
                s_Initialized = true;
                AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
                {
                    lock (s_LoadedLater) s_LoadedLater.Add(args.LoadedAssembly);
                };
                RunInitializers(AppDomain.CurrentDomain.GetAssemblies());
            }
            Assembly[] later;
            lock (s_LoadedLater)
            {
                if (s_LoadedLater.Count == 0) return;
                later = s_LoadedLater.ToArray();
                s_LoadedLater.Clear();
            }
            RunInitializers(later);
        }

        static int Order(RuntimeInitializeLoadType t)
        {
            switch (t)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                // AfterSceneLoad methods run in the same Initialize pass as the other load types,
                // with no scene load between them; Unity runs them after the first scene has
                // loaded.
                default: return 4;
            }
        }

        static void RunInitializers(Assembly[] assemblies)
        {
            var found = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (Assembly asm in assemblies)
            {
                if (!s_ScannedAssemblies.Add(asm) || asm.IsDynamic) continue;
                string n = asm.GetName().Name;
                if (n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard" || n.StartsWith("Newtonsoft") || n.StartsWith("xunit")) continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type t in types)
                {
                    MethodInfo[] methods;
                    try
                    {
                        methods = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    foreach (MethodInfo m in methods)
                    {
                        RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((attr.loadType, m));
                    }
                }
            }
            found.Sort((a, b) => Order(a.Item1).CompareTo(Order(b.Item1)));
            foreach (var (_, m) in found)
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }
}
