using Mirror;
using UnityEngine;

/// <summary>
/// Owns the game's time scale. A pause (menu, tutorial box) stops time only while one player plays
/// alone: the host alone with its own connection, or no network at all. When a player joins, the
/// pause is lifted and comes back once the host is alone again and the pause is still asked for.
/// </summary>
public class GameTimeManager : MonoBehaviour
{
    public static GameTimeManager Instance { get; private set; }

    // Upper bound of a frame's unscaled time, so a hitch (loading, a breakpoint) does not jump
    // UI animations.
    public const float MaxUnscaledDeltaTime = 0.1f;

    /// <summary>
    /// Real time of this frame, unaffected by pause and slow motion.
    /// </summary>
    public static float UnscaledDeltaTime => Mathf.Min(Time.unscaledDeltaTime, MaxUnscaledDeltaTime);

    private bool isPauseRequested;
    // Time was stopped here, so lifting the pause may restore it (other slow-downs are left alone).
    private bool isPaused;

    private void Awake()
    {
        if (Instance && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            Time.timeScale = 1f;
        }
    }

    private static bool IsPlayingAlone
    {
        get
        {
            if (NetworkServer.active)
            {
                return NetworkServer.connections.Count <= 1;
            }
            // A client of another host never stops the shared game.
            return !NetworkClient.active;
        }
    }

    public void Pause()
    {
        isPauseRequested = true;
        UpdatePauseState();
    }

    public void ResetTimeScaleTo1()
    {
        isPauseRequested = false;
        isPaused = false;
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Applies the asked-for pause as far as the players present allow; called when players come
    /// and go.
    /// </summary>
    public void UpdatePauseState()
    {
        if (isPauseRequested && IsPlayingAlone)
        {
            isPaused = true;
            Time.timeScale = 0f;
        }
        else if (isPaused)
        {
            isPaused = false;
            Time.timeScale = 1f;
        }
    }
}
