using UnityEngine;

/// <summary>
/// A blade of Charm_Guillotine. Every client drops its own copy over the spot; it follows the
/// target while it falls and, on landing, the server's copy strikes the target for ice and
/// lightning (fire and lightning with the flame relic). Then it fades out.
/// </summary>
public class IceGuillotine : MonoBehaviour
{
    /// <summary>
    /// The drawn blade; its local y is the blade's height.
    /// </summary>
    public Transform body;
    public SpriteRenderer bodyRenderer;
    public float startHeight = 6f;
    public float fallTime = 0.25f;
    public float hitRadius = 0.75f;
    public float stayTime = 0.3f;
    public float fadeTime = 0.2f;
    public GameObject impactFxPrefab;
    public GameObject fireImpactFxPrefab;

    private Charm_Guillotine charm;
    private bool applyDamage;
    private UnitAvatar target;
    private Vector3 position;
    private float damage;
    private bool isFireRelic;

    private float elapsed;
    private bool landed;

    /// <summary>
    /// applyDamage is true only on the server's copy.
    /// </summary>
    public void Initialize(Charm_Guillotine charm, bool applyDamage, UnitAvatar target, Vector3 position, float damage, bool isFireRelic)
    {
        this.charm = charm;
        this.applyDamage = applyDamage;
        this.target = target;
        this.position = position;
        this.damage = damage;
        this.isFireRelic = isFireRelic;

        elapsed = 0f;
        landed = false;
        transform.position = position;
        SetHeight(startHeight);
    }

    void Update()
    {
        elapsed += Time.deltaTime;

        if (!landed)
        {
            // The blade keeps over its target until it lands.
            if (target && !target.IsDead)
            {
                position = target.transform.position;
                transform.position = position;
            }

            float t = fallTime > 0f ? Mathf.Clamp01(elapsed / fallTime) : 1f;
            // Accelerates as it falls.
            SetHeight(Mathf.Lerp(startHeight, 0f, t * t));

            if (t >= 1f)
            {
                Land();
            }

            return;
        }

        float afterLanding = elapsed - fallTime;
        if (afterLanding > stayTime)
        {
            float fade = fadeTime > 0f ? Mathf.Clamp01((afterLanding - stayTime) / fadeTime) : 1f;
            if (bodyRenderer)
            {
                Color color = bodyRenderer.color;
                color.a = 1f - fade;
                bodyRenderer.color = color;
            }

            if (fade >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }

    private void Land()
    {
        landed = true;
        SetHeight(0f);

        GameObject fx = isFireRelic && fireImpactFxPrefab ? fireImpactFxPrefab : impactFxPrefab;
        if (fx && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(fx, position, null);
        }

        if (!applyDamage || !charm || !charm.NetworkAvatar)
        {
            return;
        }

        UnitAvatar owner = charm.NetworkAvatar;
        // A target that moved out from under the blade in the last instant is missed.
        if (!target || target.IsDead || Vector2.Distance(target.transform.position, position) > hitRadius + 0.5f)
        {
            return;
        }

        DamageInstance damageInstance = DamageInstance.GetDamage(owner, charm.damageId, position,
            owner.GetHostileFactionLayers(), damage, EDamageType.Slice, EDamageFromType.None, Vector2.down, 1, 0f);
        damageInstance.elementalType = isFireRelic ? EDamageElementalType.FireAndLightning : EDamageElementalType.IceAndLightning;
        target.ApplyDamage(damageInstance);
    }

    private void SetHeight(float height)
    {
        if (body)
        {
            Vector3 local = body.localPosition;
            local.y = height;
            body.localPosition = local;
        }
    }
}
