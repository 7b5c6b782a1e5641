/*
 * Runs a ring attack on a server-driven timeline. Attack moves the synced currentAction from Idle
 * through AttackReady, Attack and AttackEnd, then back to Idle, and every peer's animation FSM
 * follows that synced value. On the server, attackPhase mirrors each step. At the Attack step, one
 * ring of spikeCount bullets is spawned evenly around the unit, each ring turned half a step from
 * the last. CancelCurrentAction stops the coroutine and returns everything to Idle.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A rooted eye that bristles and shoots a ring of spikes; its AI only asks it to attack while it
/// is doing nothing.
/// </summary>
public class Unit_SpikeEye : UnitAvatar
{
    /// <summary>
    /// What the AI sees: busy or not.
    /// </summary>
    public enum EAction
    {
        None,
        Attack,
    }

    /// <summary>
    /// The synced step of the attack, which drives the animation on every peer.
    /// </summary>
    public enum ECurrentAction
    {
        Idle,
        AttackReady,
        Attack,
        AttackEnd,
    }

    [Header("Spike Eye")]
    public GameObject spikePrefab;
    public float fireHeight = 0.25f;
    public int spikeCount = 8;
    public float readyTime = 0.6f;
    public float endTime = 0.4f;
    public float damageRatio = 1f;

    [SyncVar]
    public ECurrentAction currentAction = ECurrentAction.Idle;

    /// <summary>
    /// Writing through this property rather than the field is what marks the value for syncing, and
    /// every server write in this class goes through it.
    /// </summary>
    public ECurrentAction NetworkcurrentAction
    {
        get => currentAction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentAction, 70368744177664uL, null);
    }

    /// <summary>
    /// Collapses the four synced steps into busy or not; only Idle reads as None.
    /// </summary>
    public EAction CurrentAction => currentAction == ECurrentAction.Idle ? EAction.None : EAction.Attack;

    private Coroutine attackCoroutine;
    private float ringAngle;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK_READY", new FSMTransitionCriteria(() => currentAction == ECurrentAction.AttackReady), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK", new FSMTransitionCriteria(() => currentAction == ECurrentAction.Attack), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "ATTACK_END", new FSMTransitionCriteria(() => currentAction == ECurrentAction.AttackEnd), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK_END", "IDLE", new FSMTransitionCriteria(() => currentAction == ECurrentAction.Idle), false));
        // Lets a cancel during the wind-up return straight to IDLE, since EndAttack sets Idle from
        // any step.
        buffer.Add(new FSMTransitionMetadata("ATTACK_READY", "IDLE", new FSMTransitionCriteria(() => currentAction == ECurrentAction.Idle), false));
        return buffer;
    }

    /// <summary>
    /// Server only.
    /// </summary>
    public void Attack()
    {
        // Refuses unless the unit is idle, so a new attack never overlaps a running one; it also
        // refuses on clients and when the unit is dead.
        if (!isServer || currentAction != ECurrentAction.Idle || IsDead)
        {
            return;
        }

        NetworkcurrentAction = ECurrentAction.AttackReady;
        attackPhase = EMonsterAttackPhase.Ready;
        // The handle is kept so CancelCurrentAction can stop the timeline partway through.
        attackCoroutine = StartCoroutine(AttackCoroutine());
    }

    private IEnumerator AttackCoroutine()
    {
        // The timeline is readyTime of wind-up, then 0.2 s with the spikes out, then endTime of
        // recovery. With the defaults, that is 0.6 + 0.2 + 0.4 = 1.2 s from Attack back to Idle.
        yield return new WaitForSeconds(readyTime);

        NetworkcurrentAction = ECurrentAction.Attack;
        attackPhase = EMonsterAttackPhase.Fire;
        FireSpikes();

        yield return new WaitForSeconds(0.2f);

        NetworkcurrentAction = ECurrentAction.AttackEnd;
        attackPhase = EMonsterAttackPhase.EndOfAttack;

        yield return new WaitForSeconds(endTime);

        EndAttack();
    }

    private void FireSpikes()
    {
        // A zero or negative count also returns here, which keeps 360 / spikeCount from dividing
        // by zero; the ring angle is then left unturned.
        if (!spikePrefab || Bullet.Pool == null || spikeCount <= 0)
        {
            return;
        }

        Vector3 start = transform.position;
        // For example, 8 spikes give a 45° step, so with ringAngle 0 the spikes go out at 0, 45,
        // 90 and so on up to 315°, and the next ring starts at 22.5°.
        float step = 360f / spikeCount;
        for (int i = 0; i < spikeCount; i++)
        {
            Vector3 end = start + BratavexUtility.GetVector3FromAngle(ringAngle + step * i);
            Bullet.Pool.Spawn(spikePrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
                RequestStandardDamage() * damageRatio, 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                fireHeight, start, end);
        }

        // Each ring turns half a step, so the gaps of one ring are covered by the next.
        ringAngle += step * 0.5f;
    }

    private void EndAttack()
    {
        NetworkcurrentAction = ECurrentAction.Idle;
        // Clearing the handle tells a later CancelCurrentAction that there is no coroutine left to
        // stop.
        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // The coroutine is stopped only when one is running. EndAttack still runs afterwards, so
        // the state returns to Idle even if no attack was under way.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
