/*
 * Pooled flame effect that plays loopSprites once, one frame per timer tick, and then despawns
 * itself.
 */
using UnityEngine;

public class FlameGroundFadeFx : ObjectPoolable {
    public SpriteRenderer spriteRenderer;
    public Sprite[] loopSprites;
    public float defaultAnimationTime = 0.05f;
    public float randomTimeRatio = 0.2f;

    Timer animationTimer = new Timer(0.05f);
    int scene;

    void Update() {
        if (animationTimer.Update(Time.deltaTime)) {
            // Post-increment shows the current frame and then advances, so despawning happens
            // right after the last frame is shown.
            spriteRenderer.sprite = loopSprites[scene++];
            if (scene >= loopSprites.Length) {
                Despawn();
            }
        }
    }

    public override void OnDespawn() {
    }

    public override void OnSpawn() {
        scene = 0;
        // Each spawn gets its own frame time: 0.05 with ratio 0.2 gives 0.04 to 0.06 s.
        animationTimer = new Timer(defaultAnimationTime * UnityEngine.Random.Range(1.0f - randomTimeRatio, 1.0f + randomTimeRatio));
    }
}
