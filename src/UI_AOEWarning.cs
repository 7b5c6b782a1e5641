/*
 * A pooled ground-world warning area that counts a fade timer each frame and despawns itself once
 * the timer is done, unless a subclass hands despawning to an animator. Callers set color,
 * positions and fade time after spawning, and can pause or speed the countdown through timerScale.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning : UI_ObjectPoolable
{
    /// <summary>
    /// Multiplies deltaTime before it reaches the timer; 0 freezes the countdown and also blocks
    /// CanFadeOut.
    /// </summary>
    public float timerScale = 1f;

    private Timer timer = new Timer(0);
    public float TimerRatio => timer.Ratio;

    public Image areaImage;
    
    public Vector3 FromPosition { get; private set; }
    public Vector3 ToPosition { get; private set; }

    public virtual bool DespawnByAnimator => false;

    // Returns if the can start fading the warning
    public virtual bool CanFadeOut()
    {
        return timer.Check() && timerScale > 0;
    }

    // The warning is in the ground world
    public override EUIObjectPoolingParent GetParent() => EUIObjectPoolingParent.GroundWorld;

    public virtual void SetColor(Color color)
    {
        areaImage.color = color;
    }

    public virtual void SetFromPosition(Vector3 from)
    {
        FromPosition = from;
    }
    
    public virtual void SetToPosition(Vector3 to)
    {
        ToPosition = to;
    }

    public virtual void SetFadeTime(float time)
    {
        // The duration is set first and the elapsed time is then reset, so a reused instance
        // counts the new duration from zero.
        timer.time = time;
        timer.SetTimer(0);
    }

    public void forceEnd()
	{
        // Sets the timer's ratio to 1, so the next Update can treat the countdown as finished.
        timer.Ratio = 1.0f;
	}

    protected virtual void Update() 
    {
        timer.AddTimer(Time.deltaTime * timerScale);
        if (!DespawnByAnimator && CanFadeOut()) Despawn();
    }

    public override void OnDespawn(){}

    public override void OnSpawn()
	{
        // A pooled instance may come back with a scale left over from its last use, so each spawn
        // restarts at normal speed.
        timerScale = 1.0f;
    }
}
