/*
 * A pooled floating damage number that drifts in an arc, holds for 0.33 seconds, then fades and
 * returns itself to the pool. OnSpawn restores the motion and alpha values, so a reused instance
 * starts over. Update writes alpha into the text color every frame, which overrides the alpha of
 * the color passed to SetDamage.
 */
using TMPro;
using UnityEngine;

public class UI_DamageParticle : UI_ObjectPoolable
{
    protected TextMeshProUGUI text;
    public float baseAlpha = 1.0f;
    public float alphaSpeed = 2.0f;
    protected float alpha;


    private float rightWeight = 1.0f;
    private float upWeight = 1.0f;
    private float gravityScale = 1.0f;
    protected Timer destroyTimer = new Timer(0.33f, false, false);

    protected override void Awake()
    {
        base.Awake();
        text = GetComponent<TextMeshProUGUI>();
    }

    protected virtual void Update()
    {
        Move();


        if (destroyTimer.Update(Time.deltaTime))
        {
            // With baseAlpha 1 and alphaSpeed 2, the fade after the 0.33-second hold takes 0.5
            // seconds.
            alpha -= Time.deltaTime * alphaSpeed;

            if (alpha <= 0.0f)
            {
                alpha = 0.0f;
                UIManager.Pool.Despawn(this);
            }
        }

        // text의 알파값 변경
        var color = text.color;
        color.a = alpha;
        text.color = color;
    }

    protected virtual void Move()
    {
        // The upward speed drops by gravityScale each second, so the number rises for about a
        // second and then falls. The horizontal drift stays at 0.66 units per second.
        upWeight -= Time.deltaTime * gravityScale;
        transform.Translate(rightWeight * Time.deltaTime * 0.66f, upWeight * Time.deltaTime, 0);
    }

    public override EUIObjectPoolingParent GetParent()
    {
        return EUIObjectPoolingParent.World;
    }

    public override void OnSpawn()
    {
        destroyTimer.SetTimer(0.0f);
        alpha = baseAlpha;
        rightWeight = 1.0f;
        upWeight = 1.0f;
        gravityScale = 1.0f;
    }

    public override void OnDespawn()
    {
    }

    public virtual void SetDamage(string damage, Color color)
    {
        text.text = damage;
        text.color = color;
    }
}
