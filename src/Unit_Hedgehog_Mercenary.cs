/*
 * Runs the hedgehog's ranged burst, timed on the server. Attack sets the synced state to Attack
 * and roots the unit. A coroutine then waits aimTime, fires burstCount pooled quills spaced by
 * burstInterval, and hands control back in EndAttack. Every peer's animation FSM reads the synced
 * state, so ATTACK starts and ends on clients without a separate RPC. CancelCurrentAction stops
 * the burst midway and goes through the same EndAttack path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// Hedgehog gunner: stops, aims and fires a burst of quills at its target.
/// </summary>
public class Unit_Hedgehog_Mercenary : UnitAvatar
{
    public enum EState
    {
        None,
        Attack,
    }

    [Header("Hedgehog Mercenary")]
    public GameObject quillPrefab;
    public Transform firePoint;
    public float fireHeight = 0.5f;
    public float aimTime = 0.5f;
    public int burstCount = 4;
    public float burstInterval = 0.15f;
    public float burstSpread = 8f;
    public float damageRatio = 1f;

    /// <summary>
    /// The animation transitions on every peer read this value. Server code writes it through
    /// NetworkcurrentState so the change is replicated.
    /// </summary>
    [SyncVar]
    public EState currentState = EState.None;

    /// <summary>
    /// Assigning here rather than to the field goes through Mirror's SyncVar setter, which records
    /// the change for sending to clients.
    /// </summary>
    public EState NetworkcurrentState
    {
        get => currentState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentState, 70368744177664uL, null);
    }

    public EState CurrentState => currentState;

    private Coroutine attackCoroutine;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => currentState == EState.Attack), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => currentState == EState.Attack), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => currentState == EState.None), false));
        return buffer;
    }

    /// <summary>
    /// Server only. The state stays Attack until the burst ends, which holds the AI.
    /// </summary>
    public void Attack()
    {
        if (!isServer || currentState == EState.Attack || IsDead)
        {
            return;
        }

        NetworkcurrentState = EState.Attack;
        // The hedgehog is rooted for the whole aim and burst, and EndAttack is the only place here
        // that frees it again.
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        attackCoroutine = StartCoroutine(AttackCoroutine());
    }

    private IEnumerator AttackCoroutine()
    {
        yield return new WaitForSeconds(aimTime);

        attackPhase = EMonsterAttackPhase.Fire;

        // Example with the defaults: quills leave at 0.5, 0.65, 0.8 and 0.95 seconds, and the
        // attack ends at 1.1 seconds, one interval after the last quill.
        for (int i = 0; i < burstCount; i++)
        {
            FireQuill();
            yield return new WaitForSeconds(burstInterval);
        }

        EndAttack();
    }

    private void FireQuill()
    {
        if (!quillPrefab || Bullet.Pool == null)
        {
            return;
        }

        Vector3 start = firePoint ? firePoint.position : transform.position;
        // The aim is read again for each quill, so the burst follows the looking position as it
        // moves. Each quill adds its own random offset between -burstSpread and +burstSpread.
        float angle = BratavexUtility.GetAngleFromVector(CurrentLookingPosition - (Vector2)start) + Random.Range(-burstSpread, burstSpread);
        Vector3 end = start + BratavexUtility.GetVector3FromAngle(angle);

        Bullet.Pool.Spawn(quillPrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
            RequestStandardDamage() * damageRatio, 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            fireHeight, start, end);
    }

    private void EndAttack()
    {
        // The guard stops a cancel made while idle from forcing CanMove back to true.
        if (currentState == EState.Attack)
        {
            NetworkcurrentState = EState.None;
            CanMove = true;
        }

        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
