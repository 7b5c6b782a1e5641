/*
 * Fades this sprite to fully transparent each frame after spawning, then despawns it; each new
 * spawn makes it opaque again.
 */
using UnityEngine;

public class AlphaFx : MonoBehaviour {
    public SpriteFx spriteFx;

    public float speed = 4f;
    public SpriteRenderer spriteRenderer;

    private void Awake() {
        spriteFx.onSpawned += OnSpawned;
    }

    void Update() {
        if (!spriteFx.IsSpawned) { return; }
        
        var a = spriteRenderer.color.a;
        // Alpha drops by speed per second, so with speed 4 a fade from 1 to 0 takes 0.25 s.
        a = Mathf.MoveTowards(a, 0f, speed * Time.deltaTime);
        spriteRenderer.color = new Color(1f, 1f, 1f, a);
        if (a <= Mathf.Epsilon) {
            Despawn();
        }
    }

    void OnSpawned() {
        spriteRenderer.color = new Color(1f, 1f, 1f, 1f);
    }

    void Despawn() {
        spriteFx.Despawn();
    }
}
