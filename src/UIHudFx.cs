using UnityEngine;

/// <summary>
/// Small effect on the HUD, taken from UIManager.Pool_FX_HUD. It plays for its life time and goes
/// back to the pool.
/// </summary>
public class UIHudFx : ObjectPoolable
{
    public float lifeTime = 1f;

    private RectTransform _rectTransform;
    private float elapsed;

    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform) _rectTransform = transform as RectTransform;
            return _rectTransform;
        }
    }

    private void Update()
    {
        elapsed += Time.unscaledDeltaTime;
        if (lifeTime > 0f && elapsed >= lifeTime)
        {
            Despawn();
        }
    }

    public override void OnSpawn()
    {
        elapsed = 0f;
    }

    public override void OnDespawn()
    {
    }
}
