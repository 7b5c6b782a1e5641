using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// Plays the background music and the ambience loop, one of each at a time. Asking for the track
/// that already plays keeps it going; an empty reference leaves the current track alone.
/// </summary>
public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    // The reference of the music playing now; empty when none plays.
    public EventReference currentPlayingBGMEvent;

    public EventInstance CurrentPlayingBGM { get; private set; }

    private EventReference currentPlayingAmbienceEvent;
    private EventInstance currentPlayingAmbience;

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
            StopBGM();
            StopAmbience();
            Instance = null;
        }
    }

    public void PlayBGM(EventReference bgm)
    {
        if (bgm.IsNull || (IsSame(bgm, currentPlayingBGMEvent) && CurrentPlayingBGM.isValid()))
        {
            return;
        }

        StopBGM();
        EventInstance instance = RuntimeManager.CreateInstance(bgm);
        instance.start();
        CurrentPlayingBGM = instance;
        currentPlayingBGMEvent = bgm;
    }

    /// <summary>
    /// Fades the music out and forgets it.
    /// </summary>
    public void StopBGM()
    {
        if (CurrentPlayingBGM.isValid())
        {
            CurrentPlayingBGM.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            CurrentPlayingBGM.release();
        }

        CurrentPlayingBGM = default;
        currentPlayingBGMEvent = default;
    }

    public void PlayAmbience(EventReference ambience)
    {
        if (ambience.IsNull || (IsSame(ambience, currentPlayingAmbienceEvent) && currentPlayingAmbience.isValid()))
        {
            return;
        }

        StopAmbience();
        EventInstance instance = RuntimeManager.CreateInstance(ambience);
        instance.start();
        currentPlayingAmbience = instance;
        currentPlayingAmbienceEvent = ambience;
    }

    private void StopAmbience()
    {
        if (currentPlayingAmbience.isValid())
        {
            currentPlayingAmbience.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            currentPlayingAmbience.release();
        }

        currentPlayingAmbience = default;
        currentPlayingAmbienceEvent = default;
    }

    private static bool IsSame(EventReference a, EventReference b)
    {
        return a.Guid.Equals(b.Guid) && a.Path == b.Path;
    }
}
