using UnityEngine;

/// <summary>
/// Debug logging for the game's own diagnostics.
/// </summary>
public static class BratavexDebug
{
    public static void Log(object message)
    {
        Debug.Log(message);
    }
}
