// Stand-in for the Unity engine (UnityEngine): Time, advanced by EngineLoop.Tick.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static double s_FixedUnscaledTime;
        internal static double s_Realtime;
        internal static double s_LevelLoadTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static float s_SmoothDeltaTime;
        internal static float s_TimeScale = 1f;
        internal static float s_FixedDeltaTime = 0.02f;
        internal static float s_MaximumDeltaTime = 1f / 3f;
        internal static int s_FrameCount;
        internal static bool s_InFixedTimeStep;

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_FixedUnscaledTime = s_Realtime = s_LevelLoadTime = 0.0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
            s_MaximumDeltaTime = 1f / 3f;
            s_FrameCount = 0;
            s_InFixedTimeStep = false;
        }

        public static float time => s_InFixedTimeStep ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedTimeStep ? s_FixedDeltaTime : s_DeltaTime;
        /// <summary>
        /// This gives the frame's unscaled time even inside a fixed step. Unity's unscaledTime
        /// gives fixedUnscaledTime when read from FixedUpdate.
        /// </summary>
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_InFixedTimeStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float smoothDeltaTime => s_SmoothDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaledTime;
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? s_FixedDeltaTime / s_TimeScale : s_FixedDeltaTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static double timeSinceLevelLoadAsDouble => s_Time - s_LevelLoadTime;
        public static int frameCount => s_FrameCount;
        /// <summary>
        /// This always equals frameCount here. In Unity it counts only the frames actually
        /// rendered, which can differ.
        /// </summary>
        public static int renderedFrameCount => s_FrameCount;
        public static bool inFixedTimeStep => s_InFixedTimeStep;
        public static int captureFramerate { get; set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value;
        }

        public static float maximumDeltaTime
        {
            get => s_MaximumDeltaTime;
            set => s_MaximumDeltaTime = value;
        }
    }
}
