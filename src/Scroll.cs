using UnityEngine;

/// <summary>
/// The burning scroll shown where a scroll was used. Pooled: GameDataLoader makes the pool from
/// Resources/Scroll.
/// </summary>
public class Scroll : ObjectPoolable
{
    public static SingleObjectPoolingFactory<Scroll> Pool { get; set; }

    public SpriteRenderer spriteRenderer;
    public float lifeTime = 1f;

    private Timer lifeTimer = new Timer(1f);

    public Scroll SetVisual(Sprite sprite)
    {
        if (spriteRenderer && sprite)
        {
            spriteRenderer.sprite = sprite;
        }

        return this;
    }

    public override void OnSpawn()
    {
        lifeTimer = new Timer(lifeTime);
        if (spriteRenderer)
        {
            spriteRenderer.color = Color.white;
        }
    }

    public override void OnDespawn()
    {
    }

    private void Update()
    {
        if (spriteRenderer)
        {
            // Fades out over its life.
            var color = spriteRenderer.color;
            color.a = 1f - lifeTimer.Ratio;
            spriteRenderer.color = color;
        }

        if (lifeTimer.Update(Time.deltaTime))
        {
            Despawn();
        }
    }
}
