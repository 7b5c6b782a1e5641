/*
 * Runs two server-side melee attacks for a heavy unit, each a coroutine that locks movement and
 * can start only from Idle. The slam is a delayed circular hit at a point in front of the unit,
 * announced to clients by a circular warning. The spin moves the unit toward
 * CurrentLookingPosition while it hits a circle around itself at a fixed interval. The synced
 * actionState records which attack is running and drives the animation transitions on every peer.
 * Both attacks, and CancelCurrentAction, finish through EndAction, which sets the state back to
 * Idle and frees movement; HitCircle is the damage step they share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// Oink chieftain: a heavy overhead slam in front of itself, or a spin that chases the target and
/// hits all around it. The AI picks an attack only while the chief is idle.
/// </summary>
public class Unit_OinkChief : UnitAvatar
{
    public enum EActionState
    {
        Idle,
        BasicAttack,
        SpinAttack,
    }

    [Header("Basic Attack")]
    public float basicAttackReadyTime = 0.5f;
    public float basicAttackRecoverTime = 0.5f;
    public float basicAttackReach = 1f;
    public float basicAttackRadius = 1f;
    public float basicAttackDamageRatio = 1.5f;

    [Header("Spin Attack")]
    public float spinReadyTime = 0.4f;
    public float spinDuration = 2f;
    public float spinHitInterval = 0.25f;
    public float spinRadius = 1.25f;
    public float spinMoveSpeed = 3f;
    public float spinDamageRatio = 0.5f;

    [SyncVar]
    public EActionState actionState = EActionState.Idle;

    /// <summary>
    /// Server code in this class assigns through this property rather than the field, so the new
    /// state is replicated to clients, where the transitions read it.
    /// </summary>
    public EActionState NetworkactionState
    {
        get => actionState;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref actionState, 70368744177664uL, null);
    }

    private Coroutine actionCoroutine;
    /// <summary>
    /// Overlap buffer shared by every instance of this class; each HitCircle reads only the count
    /// it gets back.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => actionState == EActionState.BasicAttack), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => actionState == EActionState.BasicAttack), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "SPIN", new FSMTransitionCriteria(() => actionState == EActionState.SpinAttack), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "SPIN", new FSMTransitionCriteria(() => actionState == EActionState.SpinAttack), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => actionState == EActionState.Idle), false));
        buffer.Add(new FSMTransitionMetadata("SPIN", "IDLE", new FSMTransitionCriteria(() => actionState == EActionState.Idle), false));
        return buffer;
    }

    /// <summary>
    /// Server only: the slam lands where the chief looks when it raises its club.
    /// </summary>
    public void BasicAttack()
    {
        // Only one action at a time: any state other than Idle, a client call or death rejects the
        // slam.
        if (!isServer || actionState != EActionState.Idle || IsDead)
        {
            return;
        }

        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
        // When the look position equals the unit's own position, the direction falls back to right
        // instead of normalising a zero vector.
        dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector2.right;

        NetworkactionState = EActionState.BasicAttack;
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        actionCoroutine = StartCoroutine(BasicAttackCoroutine(dir));
        // The warning uses the same centre and radius the slam will hit and lasts the ready time,
        // so it ends as the hit lands.
        RpcCreateWarning((Vector2)transform.position + dir * basicAttackReach, basicAttackRadius, basicAttackReadyTime);
    }

    private IEnumerator BasicAttackCoroutine(Vector2 dir)
    {
        yield return new WaitForSeconds(basicAttackReadyTime);

        attackPhase = EMonsterAttackPhase.Fire;
        // dir is fixed from the start, so the slam lands where it was warned even if the target
        // has moved, and every target is pushed the same way with staggering level 2.
        HitCircle((Vector2)transform.position + dir * basicAttackReach, basicAttackRadius, basicAttackDamageRatio, dir, 2);

        yield return new WaitForSeconds(basicAttackRecoverTime);

        EndAction();
    }

    /// <summary>
    /// Server only: the chief spins toward the target it looks at, hitting around itself.
    /// </summary>
    public void SpinAttack()
    {
        if (!isServer || actionState != EActionState.Idle || IsDead)
        {
            return;
        }

        NetworkactionState = EActionState.SpinAttack;
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        actionCoroutine = StartCoroutine(SpinAttackCoroutine());
    }

    private IEnumerator SpinAttackCoroutine()
    {
        yield return new WaitForSeconds(spinReadyTime);

        attackPhase = EMonsterAttackPhase.Fire;
        float elapsed = 0f;
        float hitTimer = 0f;

        // The loop adds Time.deltaTime each frame, so it runs for about spinDuration seconds of
        // game time.
        while (elapsed < spinDuration)
        {
            // The spin drifts toward the looking position by itself, since input movement is
            // locked meanwhile.
            Vector2 toTarget = CurrentLookingPosition - (Vector2)transform.position;
            // Within 0.25 units of the looking position the chief holds still.
            if (toTarget.magnitude > 0.25f)
            {
                transform.position += (Vector3)(toTarget.normalized * spinMoveSpeed * Time.deltaTime);
            }

            // hitTimer starts at zero, so the first hit lands on the first spinning frame and then
            // every spinHitInterval; the defaults of 2 s and 0.25 s give about 8 hits.
            hitTimer -= Time.deltaTime;
            if (hitTimer <= 0f)
            {
                hitTimer = spinHitInterval;
                // Passing Vector2.zero makes HitCircle push each target straight out from the
                // chief.
                HitCircle(transform.position, spinRadius, spinDamageRatio, Vector2.zero, 1);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // No warning is sent for the spin; the extra 0.3 s keeps movement locked after spinning
        // stops.
        attackPhase = EMonsterAttackPhase.EndOfAttack;
        yield return new WaitForSeconds(0.3f);

        EndAction();
    }

    [ClientRpc]
    private void RpcCreateWarning(Vector2 center, float radius, float time)
    {
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Circle(center, center, AOEWarningFactory.HostileWarningColor, radius, time);
        }
    }

    private void HitCircle(Vector2 center, float radius, float damageRatio, Vector2 dir, int staggeringLevel)
    {
        // A new set on each call means a target with several hitboxes in range takes damage once
        // per hit, while each spin tick can hit it again.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(center, radius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && struck.Add(target))
            {
                // A zero dir selects radial knockback away from the centre; a target standing
                // exactly on the centre gets a zero direction.
                Vector2 hitDir = dir != Vector2.zero ? dir : ((Vector2)target.transform.position - center).normalized;
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(center),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * damageRatio,
                    EDamageType.Slice, EDamageFromType.DirectAttack, hitDir, staggeringLevel, 2f);
                target.ApplyDamage(damage);
            }
        }
    }

    private void EndAction()
    {
        // Only a running action gives movement back, so calling this while Idle leaves CanMove
        // alone.
        if (actionState != EActionState.Idle)
        {
            NetworkactionState = EActionState.Idle;
            CanMove = true;
        }

        actionCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // Stopping the coroutine first keeps a cancelled slam from landing afterwards.
        if (actionCoroutine != null)
        {
            StopCoroutine(actionCoroutine);
        }

        EndAction();
    }
}
