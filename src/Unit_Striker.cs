/*
 * Runs the striker's melee combo on the server. StartAttack flags the unit as attacking, tells
 * clients to play the attack animation, and starts a coroutine. The coroutine waits readyTime,
 * calls Strike strikeCount times strikeInterval apart, waits recoverTime, and then clears the
 * flag. Each Strike queries a circle in front of the unit and damages every distinct
 * CombatBehaviour found there once. CancelCurrentAction stops the coroutine and resets the same
 * state as the normal end.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Melee enemy that winds up and then strikes several times in front of itself while its AI keeps
/// pushing it toward the target.
/// </summary>
public class Unit_Striker : UnitAvatar
{
    [Header("Striker")]
    public Transform attackPoint;
    public float attackReach = 0.75f;
    public float attackRadius = 0.75f;

    [Header("Strike")]
    public float readyTime = 0.4f;
    public int strikeCount = 3;
    public float strikeInterval = 0.25f;
    public float recoverTime = 0.4f;
    public float damageRatio = 1f;

    public bool IsAttacking { get; private set; }

    private Trigger attackAnimationTrigger = new Trigger();
    private Coroutine attackCoroutine;
    /// <summary>
    /// Static, so every striker reuses the same 16 slots for the overlap results of each strike.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), true));
        return buffer;
    }

    /// <summary>
    /// Server only; a call while a strike runs is ignored.
    /// </summary>
    public void StartAttack()
    {
        // Clients, a running combo and a dead unit are all refused, so repeated calls from the AI
        // do not restart the combo.
        if (!isServer || IsAttacking || IsDead)
        {
            return;
        }

        IsAttacking = true;
        attackPhase = EMonsterAttackPhase.Ready;
        attackCoroutine = StartCoroutine(AttackCoroutine());
        RpcSetAttackAnimationTrigger();
    }

    [ClientRpc]
    private void RpcSetAttackAnimationTrigger()
    {
        attackAnimationTrigger.SetValue(true);
    }

    private IEnumerator AttackCoroutine()
    {
        // With the defaults, strikes land at 0.4, 0.65 and 0.9 s. The interval wait also follows
        // the last strike, so the unit is free again at 0.4 + 3 × 0.25 + 0.4 = 1.55 s.
        yield return new WaitForSeconds(readyTime);

        attackPhase = EMonsterAttackPhase.Fire;

        for (int i = 0; i < strikeCount; i++)
        {
            Strike();
            yield return new WaitForSeconds(strikeInterval);
        }

        attackPhase = EMonsterAttackPhase.EndOfAttack;
        yield return new WaitForSeconds(recoverTime);

        EndAttack();
    }

    /// <summary>
    /// Hits everything hostile in a circle just ahead, toward the looking position.
    /// </summary>
    private void Strike()
    {
        Vector2 origin = attackPoint ? (Vector2)attackPoint.position : (Vector2)transform.position;
        // The direction is measured from the unit's own position, not from the attack point.
        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
        // A zero direction falls back to facing right. For example, with the unit and origin at
        // (0,0), looking at (3,4) with reach 0.75, the center is at (0.45, 0.6).
        Vector2 center = origin + (dir.sqrMagnitude > 0f ? dir.normalized : Vector2.right) * attackReach;

        // A target with several hitboxes inside the circle is damaged once per strike, because
        // HashSet.Add returns false for repeats.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(center, attackRadius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            // The striker's own hitboxes are skipped. No faction check is made here; the hostile
            // faction layers are passed in the damage instance.
            if (target && target != this && struck.Add(target))
            {
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(center),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * damageRatio,
                    EDamageType.Slice, EDamageFromType.DirectAttack, dir.normalized, 1, 1f);
                target.ApplyDamage(damage);
            }
        }
    }

    private void EndAttack()
    {
        attackCoroutine = null;
        // Clearing IsAttacking lets the FSM leave ATTACK for IDLE and lets the next StartAttack
        // through.
        IsAttacking = false;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // A hit or stun cuts the strike short.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        // EndAttack runs even when no coroutine was running, so the phase always ends as None.
        EndAttack();
    }
}
