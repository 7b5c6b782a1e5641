/*
 * Runs one melee thrust on the server as a timed coroutine that moves the synced state from Ready
 * through Attack and Recover back to None; the animation transitions on every peer follow those
 * states. StartAttack fixes the direction from the looking position, locks movement and sends a
 * circular warning to clients. After readyTime the soldier lunges and damages each unit inside a
 * circle once, then waits attackTime and recoverTime. EndAttack, reached at the end of the
 * coroutine or through CancelCurrentAction, is the one place that sets the state back to None and
 * frees movement.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// Foot soldier: readies, thrusts once in front of itself and recovers. Its AI waits while the
/// state is anything but None.
/// </summary>
public class Unit_Soldier : UnitAvatar
{
    public enum EState
    {
        None,
        Ready,
        Attack,
        Recover,
    }

    [Header("Soldier")]
    public Transform attackPoint;
    public float attackReach = 0.75f;
    public float attackRadius = 0.7f;
    public float readyTime = 0.4f;
    public float attackTime = 0.2f;
    public float recoverTime = 0.35f;
    public float lungeForce = 4f;
    public float damageRatio = 1f;
    public float warningTime = 0.4f;

    [SyncVar]
    public EState currentState = EState.None;

    /// <summary>
    /// Server code assigns through this property, not the field, so clients receive each state
    /// change the transitions depend on.
    /// </summary>
    public EState NetworkcurrentState
    {
        get => currentState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentState, 70368744177664uL, null);
    }

    public EState CurrentState => currentState;

    private Coroutine attackCoroutine;
    /// <summary>
    /// Overlap buffer shared by every soldier instance; each thrust reads only the count it gets
    /// back.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK_READY", new FSMTransitionCriteria(() => currentState == EState.Ready), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK_READY", new FSMTransitionCriteria(() => currentState == EState.Ready), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK", new FSMTransitionCriteria(() => currentState == EState.Attack), false));
        // Recover has no animation state of its own; ATTACK holds until the state returns to None.
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => currentState == EState.None), false));
        // Lets a cancel during the ready pose go straight back to IDLE.
        buffer.Add(new FSMTransitionMetadata("ATTACK_READY", "IDLE", new FSMTransitionCriteria(() => currentState == EState.None), false));
        return buffer;
    }

    /// <summary>
    /// Server only. The thrust goes toward where the soldier looks when it readies.
    /// </summary>
    public void StartAttack()
    {
        // Only one thrust at a time: any state other than None, a client call or death rejects it.
        if (!isServer || currentState != EState.None || IsDead)
        {
            return;
        }

        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
        // The direction is fixed here, so the lunge and the hit go where the warning showed; a
        // zero vector falls back to right.
        dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector2.right;

        NetworkcurrentState = EState.Ready;
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        attackCoroutine = StartCoroutine(AttackCoroutine(dir));
        RpcCreateAttackWarning(dir);
    }

    [ClientRpc]
    private void RpcCreateAttackWarning(Vector2 dir)
    {
        // A warningTime of zero or less shows no warning, and this is checked on each client.
        if (warningTime <= 0f)
        {
            return;
        }

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            // Same centre the hit will use, worked out on each client from its own view of
            // attackPoint or the unit's position.
            Vector3 center = GetAttackCenter(dir);
            AOEWarningFactory.CreateAoe_Circle(center, center, AOEWarningFactory.HostileWarningColor, attackRadius, warningTime);
        }
    }

    private IEnumerator AttackCoroutine(Vector2 dir)
    {
        yield return new WaitForSeconds(readyTime);

        NetworkcurrentState = EState.Attack;
        attackPhase = EMonsterAttackPhase.Fire;

        if (TopdownRigidbody && lungeForce > 0f)
        {
            // The push uses the same dir as the hit, and a lungeForce of zero or less turns it
            // off.
            TopdownRigidbody.SetExternalForce(dir * lungeForce, false);
        }

        // The centre lies attackReach units along dir from attackPoint, or from the unit itself
        // when there is none, so 0.75 units out with the defaults.
        Vector2 center = GetAttackCenter(dir);
        // Each target takes damage once per thrust, however many of its hitboxes overlap the
        // circle.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(center, attackRadius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && struck.Add(target))
            {
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(center),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * damageRatio,
                    EDamageType.Slice, EDamageFromType.DirectAttack, dir, 1, 1.5f);
                target.ApplyDamage(damage);
            }
        }

        yield return new WaitForSeconds(attackTime);

        NetworkcurrentState = EState.Recover;
        // Movement stays locked through the recovery, until EndAttack.
        attackPhase = EMonsterAttackPhase.EndOfAttack;

        yield return new WaitForSeconds(recoverTime);

        EndAttack();
    }

    private Vector2 GetAttackCenter(Vector2 dir)
    {
        // Without an attackPoint the thrust is measured from the unit's own position.
        Vector2 origin = attackPoint ? (Vector2)attackPoint.position : (Vector2)transform.position;
        return origin + dir * attackReach;
    }

    private void EndAttack()
    {
        // Only a running thrust gives movement back, so a cancel while idle leaves CanMove alone.
        if (currentState != EState.None)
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

        // Stopping the coroutine first keeps a cancelled thrust from hitting or changing state
        // afterwards.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
