// Stand-in for the Unity engine (UnityEngine): Screen, Cursor, QualitySettings, SystemInfo and GUIUtility as plain
// holders of what the game sets (there is no window).
using System;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// A fixed 96 here; Unity reports the display's actual DPI, and 0 when it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = 60 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
            new Resolution { width = 2560, height = 1440, refreshRate = 60 }
        };

        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size applies at once here; Unity applies a resolution change only when the
            // current frame ends.
            s_Width = width;
            s_Height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class GUIUtility
    {
        // The clipboard, kept in memory.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// A fixed 8192 here; Unity reports the machine's actual memory in megabytes.
        /// </summary>
        public static int systemMemorySize => 8192;
    }
}
