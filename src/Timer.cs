using UnityEngine;

/// <summary>
/// Counts elapsed time up to <see cref="time"/>. Update adds the frame's time and answers whether the
/// timer has run out; a timer with resetOnTime starts counting again from zero on the next Update or
/// AddTimer after the one that ran out, so Check and Ratio still read "full" for the rest of that frame. Without
/// resetOnTime it stays full (Update keeps answering true) until SetTimer or Ratio restarts it.
/// </summary>
[System.Serializable]
public class Timer
{
    // Duration in seconds.
    public float time;

    // Restart from zero after running out.
    public bool resetOnTime = true;

    [SerializeField]
    private float timer;

    // Times the timer ran out since it last restarted; a positive count with resetOnTime makes the
    // next Update restart it.
    private int activeCount;

    /// <param name="time">Duration in seconds.</param>
    /// <param name="resetOnTime">Restart from zero after running out.</param>
    /// <param name="autoStart">Start already run out, so the first Update goes off at once.</param>
    public Timer(float time = 1f, bool resetOnTime = true, bool autoStart = false)
    {
        this.time = time;
        this.resetOnTime = resetOnTime;
        timer = autoStart ? time : 0f;
    }

    /// <summary>
    /// Elapsed share of the duration, 0 to 1. Setting it moves the elapsed time (0 restarts, 1 runs
    /// it out).
    /// </summary>
    public float Ratio
    {
        get
        {
            if (time <= 0f)
            {
                return 1f;
            }
            return Mathf.Clamp01(timer / time);
        }
        set
        {
            timer = value * time;
            activeCount = 0;
        }
    }

    /// <summary>
    /// Adds deltaTime and returns true when the timer has run out; Update() only checks (and
    /// restarts) a timer that AddTimer fills.
    /// </summary>
    public bool Update(float deltaTime = 0f)
    {
        if (resetOnTime && activeCount > 0)
        {
            timer = 0f;
            activeCount = 0;
        }

        timer += deltaTime;
        if (timer >= time)
        {
            activeCount++;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when the elapsed time has reached the duration.
    /// </summary>
    public bool Check()
    {
        return timer >= time;
    }

    /// <summary>
    /// Sets the elapsed time; SetTimer() restarts the timer.
    /// </summary>
    public void SetTimer(float value = 0f)
    {
        timer = value;
        activeCount = 0;
    }

    public float GetTimer()
    {
        return timer;
    }

    /// <summary>
    /// Adds to the elapsed time without going past the duration; a timer with resetOnTime that ran out
    /// (on an earlier frame's Update) starts again from zero first.
    /// </summary>
    public void AddTimer(float deltaTime)
    {
        RestartIfRanOut();
        timer = Mathf.Min(timer + deltaTime, time);
    }

    /// <summary>
    /// Adds to the elapsed time, which may grow past the duration.
    /// </summary>
    public void AddTimerNoLimit(float deltaTime)
    {
        RestartIfRanOut();
        timer += deltaTime;
    }

    private void RestartIfRanOut()
    {
        if (resetOnTime && activeCount > 0)
        {
            timer = 0f;
            activeCount = 0;
        }
    }

    /// <summary>
    /// Forgets that the timer ran out, so a restart pending from resetOnTime is dropped.
    /// </summary>
    public void ResetActiveCount()
    {
        activeCount = 0;
    }
}
