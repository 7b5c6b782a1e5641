/*
 * Runs a thrown attack that the server drives while the unit keeps walking. Attack marks the unit
 * busy, tells every client to raise the attack animation trigger, and starts a coroutine. The
 * coroutine waits throwDelay, spawns one pooled bomb toward the aimed spot, and clears the busy
 * state 0.2 seconds later. The animation FSM leaves ATTACK only once IsAttacking is false again,
 * and CancelCurrentAction stops the coroutine and runs the same cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Throws a bomb that arcs to its looking position and bursts there.
/// </summary>
public class Unit_HandBomber : UnitAvatar
{
    [Header("Hand Bomber")]
    public GameObject bombPrefab;
    public Transform throwPoint;
    public float throwHeight = 1f;
    public float throwDelay = 0.3f;
    public float maxThrowDistance = 7f;
    public float damageRatio = 1f;

    /// <summary>
    /// Set by Attack and cleared by EndAttack. It blocks a second throw while one is running and
    /// gates the ATTACK to IDLE transition.
    /// </summary>
    public bool IsAttacking { get; private set; }

    private Trigger attackAnimationTrigger = new Trigger();
    private Coroutine attackCoroutine;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        // The ATTACK state can be entered from both IDLE and MOVE, because throwing never stops
        // movement.
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), true));
        return buffer;
    }

    /// <summary>
    /// Server only. The bomber keeps walking while it throws.
    /// </summary>
    public void Attack()
    {
        if (!isServer || IsAttacking || IsDead)
        {
            return;
        }

        IsAttacking = true;
        attackPhase = EMonsterAttackPhase.Ready;
        // The target is captured here, so the bomb goes where the unit looked when the attack
        // began, not where it looks after throwDelay.
        attackCoroutine = StartCoroutine(AttackCoroutine(CurrentLookingPosition));
        RpcSetAttackAnimationTrigger();
    }

    [ClientRpc]
    private void RpcSetAttackAnimationTrigger()
    {
        attackAnimationTrigger.SetValue(true);
    }

    private IEnumerator AttackCoroutine(Vector2 target)
    {
        yield return new WaitForSeconds(throwDelay);

        attackPhase = EMonsterAttackPhase.Fire;
        ThrowBomb(target);

        yield return new WaitForSeconds(0.2f);

        EndAttack();
    }

    private void ThrowBomb(Vector2 target)
    {
        // With no prefab or no pool, the throw is skipped, but the coroutine still reaches
        // EndAttack, so the unit does not stay busy.
        if (!bombPrefab || Bullet.Pool == null)
        {
            return;
        }

        Vector3 start = throwPoint ? throwPoint.position : transform.position;
        // A target farther than the reach is pulled in along the same line.
        Vector2 delta = Vector2.ClampMagnitude(target - (Vector2)start, maxThrowDistance);

        // Example: start (0,0), target (10,0) and maxThrowDistance 7 give delta (7,0), so the arc
        // ends at (7,0). A target within reach keeps its exact point.
        Bullet.Pool.Spawn(bombPrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
            RequestStandardDamage() * damageRatio, 2, 2f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            throwHeight, start, (Vector2)start + delta);
    }

    /// <summary>
    /// Reached both from the coroutine's end and from a cancel, so it must also work when no throw
    /// is running.
    /// </summary>
    private void EndAttack()
    {
        IsAttacking = false;
        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // attackCoroutine is null when no throw has started or the last one has finished, so
        // StopCoroutine only ever gets a live handle.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
