/*
 * Tracks which named display resolution the game runs at, and applies screen, vsync and frame-rate
 * settings through Unity's Screen, QualitySettings and Application APIs. Initialize classifies the
 * current screen size, and SetScreenResolution applies a new size and then classifies it. Each
 * classification logs the type and raises onResolutionTypeChanged with the width, height and type.
 * CleanUp drops all subscribers.
 */
using UnityEngine;
using System;

public static class DisplayManager
{
    public static Action<int ,int, ResolutionType> onResolutionTypeChanged;

    public enum ResolutionType
    {
        None,
        FHD,
        QHD,
        UHD,
        HD
    }

    /// <summary>
    /// Indexed by the limitFPS argument of SetVSyncAndLimitFPS, so that argument must be 0 to 4;
    /// for example, 2 sets the target frame rate to 120.
    /// </summary>
    public static int[] limitFPSValues = new int[]{0, 60, 120, 144, 240};

    private static ResolutionType resolutionType = ResolutionType.None;

    public static ResolutionType CurrentResolutionType
    {
        get { return resolutionType; }
    }


    public static void Initialize()
    {
        SetResolutionType(Screen.width, Screen.height);
    }

    public static void CleanUp()
    {
        onResolutionTypeChanged = null;
    }

    public static void SetScreenResolution(int width, int height, FullScreenMode screenMode)
    {
        Screen.SetResolution(width, height, screenMode);
        // The type is computed from the requested width and height, not read back from
        // Screen.width and Screen.height.
        SetResolutionType(width, height);
    }

    /// <summary>
    /// vSyncMode => (0 : off, 1 : fullrate, 2 : half)
    /// </summary>
    public static void SetVSyncAndLimitFPS(int vsync, int limitFPS)
    {
        QualitySettings.vSyncCount = vsync;
        Application.targetFrameRate = limitFPSValues[limitFPS];
    }

    /// <summary>
    /// Only exact sizes match, and 1280x800 also counts as HD; any other size, such as 1366x768,
    /// becomes None.
    /// </summary>
    private static void SetResolutionType(int w, int h)
    {
        if(w == 1920 && h == 1080)
            resolutionType = ResolutionType.FHD;
        else if(w == 2560 && h == 1440)
            resolutionType = ResolutionType.QHD;
        else if(w == 3840 && h == 2160)
            resolutionType = ResolutionType.UHD;
        else if(w == 1280 && (h == 720 || h == 800))
            resolutionType = ResolutionType.HD;
        else
            resolutionType = ResolutionType.None;

        Debug.Log("Current Display Type is : " + resolutionType.ToString());

        onResolutionTypeChanged?.Invoke(w, h, resolutionType);
    }
}
