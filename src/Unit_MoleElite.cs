/*
 * Runs a boss with three server-side attacks: a pickaxe swing, a missile strike and a robot bomb
 * call. All three share one busy flag set in BeginAttack and cleared in EndAttack, so only one
 * runs at a time and the boss is rooted while it does. Clients only get animation triggers,
 * warning circles and explosion effects through RPCs. Damage is always applied on the server
 * through HitCircle. Missile impacts run in their own coroutines and outlive the attack that
 * launched them.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The mole elite boss: a pickaxe swing up close, a missile strike called down around the target,
/// and robot bombs sent walking at it. Each runs alone; its AI waits while IsAttacking.
/// </summary>
public class Unit_MoleElite : UnitAvatar
{
    [Header("Swing")]
    public Transform attackPoint;
    public float swingReadyTime = 0.45f;
    public float swingRecoverTime = 0.4f;
    public float swingReach = 1f;
    public float swingRadius = 1f;
    public float swingDamageRatio = 1f;

    [Header("Missile")]
    public int missileCount = 5;
    public float missileScatter = 2.5f;
    public float missileRadius = 0.9f;
    public float missileWarningTime = 1f;
    public float missileInterval = 0.2f;
    public float missileDamageRatio = 1f;
    public GameObject missileExplosionFxPrefab;

    [Header("Robot Bomb")]
    public GameObject robotBombPrefab;
    public int robotBombCount = 2;
    public float robotBombCallTime = 0.6f;

    /// <summary>
    /// Set only by BeginAttack and cleared only by EndAttack. The SWING and CALL states return to
    /// IDLE once it is false.
    /// </summary>
    public bool IsAttacking { get; private set; }

    private Trigger swingAnimationTrigger = new Trigger();
    private Trigger callAnimationTrigger = new Trigger();
    private Coroutine attackCoroutine;
    /// <summary>
    /// One buffer is shared by every mole elite. HitCircle fills and reads it within a single call.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "SWING", new FSMTransitionCriteria(swingAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "SWING", new FSMTransitionCriteria(swingAnimationTrigger.IsTriggered), false));
        // The missile and robot bomb attacks share the CALL animation, and only the swing has its
        // own.
        buffer.Add(new FSMTransitionMetadata("IDLE", "CALL", new FSMTransitionCriteria(callAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "CALL", new FSMTransitionCriteria(callAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("SWING", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), true));
        buffer.Add(new FSMTransitionMetadata("CALL", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), true));
        return buffer;
    }

    #region Swing

    public void SwingAttack()
    {
        if (!BeginAttack())
        {
            return;
        }

        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
        // A zero direction, with the look point exactly on the boss, would put the swing at the
        // origin, so it falls back to facing right.
        dir = dir.sqrMagnitude > 0f ? dir.normalized : Vector2.right;

        // The warning lasts swingReadyTime, so on clients it closes as the coroutine lands the
        // hit.
        attackCoroutine = StartCoroutine(SwingCoroutine(dir));
        RpcSetAnimationTrigger(true);
        RpcCreateWarning(GetSwingCenter(dir), swingRadius, swingReadyTime);
    }

    private IEnumerator SwingCoroutine(Vector2 dir)
    {
        yield return new WaitForSeconds(swingReadyTime);

        attackPhase = EMonsterAttackPhase.Fire;
        HitCircle(GetSwingCenter(dir), swingRadius, swingDamageRatio, dir);

        yield return new WaitForSeconds(swingRecoverTime);

        EndAttack();
    }

    private Vector2 GetSwingCenter(Vector2 dir)
    {
        Vector2 origin = attackPoint ? (Vector2)attackPoint.position : (Vector2)transform.position;
        // Example: attack point (2,3), facing right, swingReach 1 puts the hit circle at (3,3).
        return origin + dir * swingReach;
    }

    #endregion

    #region Missile

    /// <summary>
    /// Missiles rain in turn around the looking position, each after its own warning.
    /// </summary>
    public void CallMissile()
    {
        if (!BeginAttack())
        {
            return;
        }

        RpcSetAnimationTrigger(false);
        // The centre is fixed when the call starts, so later scatter points do not follow the
        // target.
        attackCoroutine = StartCoroutine(MissileCoroutine(CurrentLookingPosition));
    }

    private IEnumerator MissileCoroutine(Vector2 center)
    {
        // There is no wind-up here: the phase goes straight to Fire, and the warnings act as the
        // delay.
        attackPhase = EMonsterAttackPhase.Fire;

        // Example with the defaults: warnings appear at 0, 0.2, 0.4, 0.6 and 0.8 seconds, and
        // EndAttack runs at 1.0 second. The impacts land from 1.0 to 1.8 seconds, while the boss
        // is already free to act again.
        for (int i = 0; i < missileCount; i++)
        {
            // The first missile falls right on the target spot, the rest scatter around it.
            Vector2 point = i == 0 ? center : center + Random.insideUnitCircle * missileScatter;
            // Started apart from attackCoroutine, so CancelCurrentAction never stops a missile
            // that is already called.
            StartCoroutine(MissileImpactCoroutine(point));
            RpcCreateWarning(point, missileRadius, missileWarningTime);

            yield return new WaitForSeconds(missileInterval);
        }

        EndAttack();
    }

    /// <summary>
    /// The missile lands even when the boss is hit meanwhile, so it is not tied to the attack.
    /// </summary>
    private IEnumerator MissileImpactCoroutine(Vector2 point)
    {
        yield return new WaitForSeconds(missileWarningTime);

        // A boss that died during the warning drops its remaining impacts, with no effect and no
        // damage.
        if (IsDead)
        {
            yield break;
        }

        RpcCreateMissileExplosion(point);
        // A zero direction makes HitCircle push each target away from the blast centre.
        HitCircle(point, missileRadius, missileDamageRatio, Vector2.zero);
    }

    [ClientRpc]
    private void RpcCreateMissileExplosion(Vector2 point)
    {
        if (missileExplosionFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(missileExplosionFxPrefab, point, null);
        }
    }

    #endregion

    #region Robot Bomb

    /// <summary>
    /// Robot bombs come out beside the boss and fight on its side.
    /// </summary>
    public void CallRobotBomb()
    {
        if (!BeginAttack())
        {
            return;
        }

        RpcSetAnimationTrigger(false);
        attackCoroutine = StartCoroutine(RobotBombCoroutine());
    }

    private IEnumerator RobotBombCoroutine()
    {
        yield return new WaitForSeconds(robotBombCallTime);

        attackPhase = EMonsterAttackPhase.Fire;

        if (robotBombPrefab)
        {
            for (int i = 0; i < robotBombCount; i++)
            {
                // Each robot appears 1.25 units from the boss in a random direction.
                Vector3 position = transform.position + (Vector3)(Random.insideUnitCircle.normalized * 1.25f);
                // Parented beside the boss rather than under it, so the robots do not move with
                // it.
                GameObject robot = Instantiate(robotBombPrefab, position, Quaternion.identity, transform.parent);
                // The coroutine only runs on the server, since BeginAttack requires isServer, so
                // spawning here is where clients learn of the robot.
                NetworkServer.Spawn(robot);

                UnitAvatar robotAvatar = robot.GetComponent<UnitAvatar>();
                if (robotAvatar)
                {
                    robotAvatar.ChangeFaction(faction);
                    // Example: with randomID 40, the robots get 41 and 42, so each gets its own ID
                    // distinct from the boss's.
                    robotAvatar.SetRandomID(randomID + i + 1);
                    robotAvatar.ForceAimToPosition(CurrentLookingPosition);
                }
            }
        }

        yield return new WaitForSeconds(0.3f);

        EndAttack();
    }

    #endregion

    /// <summary>
    /// Returns false and changes nothing when called off the server, while another attack runs, or
    /// after death. Otherwise it claims the boss for the new attack and roots it.
    /// </summary>
    private bool BeginAttack()
    {
        if (!isServer || IsAttacking || IsDead)
        {
            return false;
        }

        IsAttacking = true;
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        return true;
    }

    /// <summary>
    /// The guard keeps a cancel while idle from forcing CanMove back to true.
    /// </summary>
    private void EndAttack()
    {
        if (IsAttacking)
        {
            IsAttacking = false;
            CanMove = true;
        }

        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    [ClientRpc]
    private void RpcSetAnimationTrigger(bool swing)
    {
        if (swing)
        {
            swingAnimationTrigger.SetValue(true);
        }
        else
        {
            callAnimationTrigger.SetValue(true);
        }
    }

    [ClientRpc]
    private void RpcCreateWarning(Vector2 center, float radius, float time)
    {
        // The warning is drawn when no CombatManager exists, or when it reports that this boss's
        // warnings should be visible.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Circle(center, center, AOEWarningFactory.HostileWarningColor, radius, time);
        }
    }

    private void HitCircle(Vector2 center, float radius, float damageRatio, Vector2 dir)
    {
        // A target with several hitboxes in the circle is damaged once, because the set rejects
        // repeats.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(center, radius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && struck.Add(target))
            {
                // The swing pushes everything along its own direction, and missiles push each
                // target outward from the impact.
                Vector2 hitDir = dir != Vector2.zero ? dir : ((Vector2)target.transform.position - center).normalized;
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(center),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * damageRatio,
                    EDamageType.Slice, EDamageFromType.DirectAttack, hitDir, 2, 2f);
                target.ApplyDamage(damage);
            }
        }
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // Only the swing, missile or robot sequence is stopped. Missile impacts already started
        // carry on.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
