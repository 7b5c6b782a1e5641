/*
 * Deals one elliptical area hit and despawns itself on the server, each step driven by an animator
 * event and each guarded so it runs at most once. The owner passed to Initialize is the damage
 * source and is never hit; without it the hit does nothing. ForceDestroy and isClearEnd set
 * forcedFinish, which is synced to clients, blocks the damage event and is read by the animators'
 * transition criteria. Despawn is a separate event and still runs after a forced finish.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class QQQBossDarknessAttack : NetworkBehaviour
{
    public Animator2D_Basic groundAnimator2D;
    public Animator2D_Basic frontAnimator2D;

    private UnitAvatar owner;
    private bool hasAttacked;
    private bool despawnRequested;
    [SyncVar]
    private bool forcedFinish;

    /// <summary>
    /// Set on the server when the darkness pattern ends: the strike finishes without dealing
    /// damage, the same way as ForceDestroy.
    /// </summary>
    public bool isClearEnd
    {
        get => forcedFinish;
        set
        {
            // Assigning false is ignored, so a finished strike cannot be re-armed.
            if (value)
            {
                forcedFinish = true;
            }
        }
    }

    [Header("Attack")]
    public float attackRadius = 1f;
    public float attackEllipseYScale = 1f;
    public float damageRatio = 1f;

    /// <summary>
    /// One buffer shared by every instance and overwritten by each query; only the first count
    /// entries belong to the current query.
    /// </summary>
    private static readonly Collider2D[] colliders = new Collider2D[20];

    private void Start()
    {
        // Both transitions lead from IDLE to ATTACK: the first criterion reads forcedFinish, the
        // second is always true and differs in its final flag.
        List<FSMTransitionMetadata> chillBehaviourTransitions = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => forcedFinish), false),
            new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(()=>true), true),
        };

        if (groundAnimator2D)
        {
            groundAnimator2D.SetTransition(chillBehaviourTransitions);
        }

        if (frontAnimator2D)
        {
            frontAnimator2D.SetTransition(chillBehaviourTransitions);
        }
    }

    [Server]
    public void Initialize(UnitAvatar owner)
    {
        this.owner = owner;
    }

    [Server]
    public void ForceDestroy()
    {
        forcedFinish = true;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 0.25f, 0.2f, 0.9f);
        GizmosExtensions.DrawEllipse(transform.position, attackRadius, attackEllipseYScale);
    }

    [AnimatorEvent("범위 피해 적용")]
    public void ApplyAttackDamage()
    {
        if (!isServer)
        {
            return;
        }

        if (forcedFinish)
        {
            return;
        }

        // Server-only guard so repeated damage events hit only once.
        if (hasAttacked)
        {
            return;
        }

        hasAttacked = true;
        AttackArea();
    }

    [AnimatorEvent("소멸")]
    public void DespawnSelf()
    {
        if (!isServer)
        {
            return;
        }

        // Guards against the despawn event firing again before the object is gone.
        if (despawnRequested)
        {
            return;
        }

        despawnRequested = true;
        NetworkServer.Destroy(gameObject);
    }

    [Server]
    private void AttackArea()
    {
        if (!owner)
        {
            return;
        }

        float radiusX = attackRadius;
        float radiusY = attackRadius * attackEllipseYScale;
        // A zero or negative radius or scale yields an empty ellipse and would divide by zero
        // below.
        if (radiusX <= 0f || radiusY <= 0f)
        {
            return;
        }

        Vector2 origin = (Vector2)transform.position;
        // One target may own several hitboxes in range, so this keeps it to one hit.
        HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();
        // The circle finds candidates and the ellipse test below narrows them.
        int count = BratavexPhysics2D.OverlapCircle(
            origin,
            attackRadius,
            colliders,
            CombatManager.Topdown1FLayerMask);

        for (int i = 0; i < count; i++)
        {
            if (!colliders[i])
            {
                continue;
            }

            if (!colliders[i].TryGetComponent<Hitbox>(out var hitbox))
            {
                continue;
            }

            CombatBehaviour target = hitbox.GetCombatBehaviour(0);
            if (!target || !hitTargets.Add(target))
            {
                continue;
            }

            // Dead units and the owner itself are skipped.
            if (target is UnitAvatar targetUnit && (targetUnit.IsDead || targetUnit == owner))
            {
                continue;
            }

            // The target's position is tested, not its collider. With attackRadius 2 and
            // attackEllipseYScale 0.5 (radii 2 and 1), delta (1, 0.8) gives 0.25 + 0.64 = 0.89 and
            // is hit, while delta (0, 1.2) gives 1.44 and is skipped.
            Vector2 delta = (Vector2)target.transform.position - origin;
            bool insideEllipse =
                delta.x * delta.x / (radiusX * radiusX) +
                delta.y * delta.y / (radiusY * radiusY) <= 1f;
            if (!insideEllipse)
            {
                continue;
            }

            // Damage is placed at the point of the hit collider nearest the centre.
            Vector2 hitPoint = colliders[i].ClosestPoint(origin);
            DamageInstance damage = DamageInstance.GetDamage(
                owner,
                nameof(QQQBossDarknessAttack),
                hitPoint,
                owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                owner.RequestStandardDamage() * damageRatio,
                EDamageType.Slice,
                EDamageFromType.DirectAttack,
                Vector2.zero,
                25,
                1f);

            target.ApplyDamage(damage);
        }
    }
}
