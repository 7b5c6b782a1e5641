using System;
using UnityEngine;

/// <summary>
/// Forwards log lines to subscribers; nothing is stored, so lines written with no listener are
/// lost.
/// </summary>
public class GameLogWriter : MonoBehaviour
{
    private bool isInitialized = false;

    public static GameLogWriter Instance { get; private set; }
    public event Action<string, Color> OnLogAdded;

    /// <summary>
    /// The last instance to wake wins; destroying any initialized instance clears Instance, even if
    /// a newer one replaced it.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        isInitialized = true;
    }

    private void OnDestroy()
    {
        if (isInitialized) Instance = null;
    }

    public void WriteLog(string log, Color color)
    {
        OnLogAdded?.Invoke(log, color);
    }

    // A line with no colour is written in white, as plain system lines are.
    public void WriteLog(string log) => WriteLog(log, Color.white);
}
