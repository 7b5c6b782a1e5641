/*
 * A homing projectile that moves toward its target's current position every frame. It destroys
 * itself when its lifetime runs out or its target is missing or dead. Initialize must be called
 * right after instantiation; with no target, the first Update destroys it. On arrival it plays a
 * hit sound on every copy but applies damage only where a server is active.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class Charm_IceBat_Projectile : MonoBehaviour
{
    [Header("Movement")]
    public float moveSpeed = 35f;
    /// <summary>
    /// Arrival radius; the target counts as hit once it is this close.
    /// </summary>
    public float hitDistance = 0.5f;
    public float maxLifetime = 5.0f;

    [Header("Damage")]
    public EDamageElementalType elementalType = EDamageElementalType.Ice;

    [Header("Render")]
    public TopdownActorRenderingMetadata actorRender;
    [Tooltip("스프라이트가 그려진 기본 방향 (오른쪽=0, 위=90, 왼쪽=180, 아래=-90)")]
    public float spriteForwardAngle;

    [Header("Sound")]
    public EventReference fireSoundEvent;
    public EventReference hitSoundEvent;

    private UnitAvatar attacker;
    private UnitAvatar target;
    private float damage;
    private string damageId;
    private float lifeTimer;

    public void Initialize(UnitAvatar attacker, UnitAvatar target, float damage, string damageId)
    {
        this.attacker = attacker;
        this.target = target;
        this.damage = damage;
        this.damageId = damageId;
    }

    private void Start()
    {
        PlaySoundAt(fireSoundEvent, transform.position);
    }

    private void Update()
    {
        lifeTimer += Time.deltaTime;
        // Lifetime is checked first, so a projectile chasing a live but unreachable target is
        // still removed.
        if (lifeTimer >= maxLifetime)
        {
            Destroy(gameObject);
            return;
        }

        if (!target || target.IsDead)
        {
            Destroy(gameObject);
            return;
        }

        // 실시간 추적: 매 프레임 현재 타겟 위치로 이동
        Vector3 targetPos = target.transform.position;
        Vector3 delta = targetPos - transform.position;
        // Tested before moving; MoveTowards never overshoots, so a projectile that reaches the
        // target's spot this frame hits on the next one.
        if (delta.magnitude <= hitDistance)
        {
            PlaySoundAt(hitSoundEvent, target.transform.position);
            ApplyDamageOnServer();
            Destroy(gameObject);
            return;
        }

        FaceMovementDirection(delta);

        Vector3 nextPosition = Vector3.MoveTowards(
            transform.position,
            targetPos,
            moveSpeed * Time.deltaTime);
        transform.position = nextPosition;
    }

    private void FaceMovementDirection(Vector3 delta)
    {
        if (!actorRender || !actorRender.body)
        {
            return;
        }

        // A near-zero delta has no usable direction, so the previous rotation is kept.
        if (delta.sqrMagnitude < 0.0001f)
        {
            return;
        }

        actorRender.body.localRotation = Quaternion.Euler(
            0f,
            0f,
            BratavexUtility.GetAngleFromVector(delta) - spriteForwardAngle);
    }

    /// <summary>
    /// Every copy of the projectile reaches this, but only the instance with an active server
    /// applies damage.
    /// </summary>
    private void ApplyDamageOnServer()
    {
        // 서버 전용: 데미지 판정
        if (!NetworkServer.active)
        {
            return;
        }

        // Re-checked because the attacker or target may have died or been destroyed while the
        // projectile was in flight.
        if (!attacker || !target || target.IsDead)
        {
            return;
        }

        DamageInstance instance = DamageInstance.GetDamage(
            attacker,
            damageId,
            target.transform.position,
            attacker.GetHostileFactionLayers(EDamageFromType.None),
            damage,
            EDamageType.Projectile,
            EDamageFromType.None,
            Vector2.zero,
            0,
            0f);
        instance.elementalType = elementalType;
        instance.ignoreDebuffTouch = true;

        target.ApplyDamage(instance);
    }

    private static void PlaySoundAt(EventReference soundEvent, Vector3 position)
    {
        // Events left unassigned are skipped.
        if (soundEvent.IsNull)
        {
            return;
        }

        RuntimeManager.PlayOneShot(soundEvent, position);
    }
}
