/*
 * Plays a pooled flame sprite sequence: after each spawn it shows every start sprite once, then
 * cycles the loop sprites. Frames advance whenever animationTimer.Update reports true, so OnSpawn
 * must run first because it creates that timer and resets the sequence.
 */
using UnityEngine;

public class FlameGroundFx : ObjectPoolable
{
    public SpriteRenderer spriteRenderer;

    public float defaultAnimationTime = 0.05f;
    public float randomTimeRatio = 0.2f;
    Timer animationTimer;

    public Sprite[] startSprites;
    public Sprite[] loopSprites;

    int scene = 0;
    bool cycle = false;

    void Update()
    {
        if (animationTimer.Update(Time.deltaTime))
        {
            if (!cycle)
            {
                spriteRenderer.sprite = startSprites[scene++ % startSprites.Length];

                // When scene wraps to a multiple of the start length, the start run is over and
                // scene is zeroed so the loop begins at its first sprite.
                if (scene % startSprites.Length == 0)
                {
                    scene = 0;
                    cycle = true;
                }
            }
            else
            {
                spriteRenderer.sprite = loopSprites[scene++ % loopSprites.Length];

                if (scene % loopSprites.Length == 0)
                {
                    // After each full loop pass the frame interval is rolled again; with 0.05 and
                    // 0.2 it lands between 0.04 and 0.06 seconds.
                    animationTimer = new Timer(defaultAnimationTime * Random.Range(1f - randomTimeRatio, 1f + randomTimeRatio));
                }
            }
        }
    }

    public override void OnDespawn()
    {
    }

    public override void OnSpawn()
    {
        cycle = false;
        scene = 0;
        animationTimer = new Timer(defaultAnimationTime * Random.Range(1f - randomTimeRatio, 1f + randomTimeRatio));
    }
}
