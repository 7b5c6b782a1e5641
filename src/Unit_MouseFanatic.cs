/*
 * Drives a ranged unit's single attack on the server. StartAttack locks movement, starts a
 * coroutine and tells every client to raise the attack animation trigger. After the chant, the
 * coroutine spawns an evenly spread fan of pooled bullets toward CurrentLookingPosition, waits a
 * quarter second and ends the attack. IsAttacking blocks a second start and, through the
 * transition list, returns the animation from ATTACK to IDLE. CancelCurrentAction stops the
 * coroutine and runs the same EndAttack cleanup, so movement comes back either way.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Ranged cultist: after a short chant it hurls a fan of bullets at its looking position.
/// </summary>
public class Unit_MouseFanatic : UnitAvatar
{
    [Header("Mouse Fanatic")]
    public GameObject bulletPrefab;
    public Transform firePoint;
    public float fireHeight = 0.5f;
    public float chantTime = 0.5f;
    public int bulletCount = 3;
    public float spreadAngle = 30f;
    public float damageRatio = 1f;

    /// <summary>
    /// Set in StartAttack and cleared only in EndAttack.
    /// </summary>
    public bool IsAttacking { get; private set; }

    /// <summary>
    /// Raised on each client by RpcSetAttackAnimationTrigger, and read by the IDLE and MOVE to
    /// ATTACK transitions.
    /// </summary>
    private Trigger attackAnimationTrigger = new Trigger();
    private Coroutine attackCoroutine;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        // ATTACK goes back to IDLE once EndAttack has cleared IsAttacking.
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), true));
        return buffer;
    }

    /// <summary>
    /// Server only; the fanatic stands still while it chants and throws.
    /// </summary>
    public void StartAttack()
    {
        // Refuses to start on clients, while an attack runs, or after death, so only one attack
        // coroutine is ever held in attackCoroutine.
        if (!isServer || IsAttacking || IsDead)
        {
            return;
        }

        IsAttacking = true;
        CanMove = false;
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
        // The unit stands locked in place for the whole chant.
        yield return new WaitForSeconds(chantTime);

        attackPhase = EMonsterAttackPhase.Fire;
        FireBullets();

        yield return new WaitForSeconds(0.25f);

        EndAttack();
    }

    private void FireBullets()
    {
        if (!bulletPrefab || Bullet.Pool == null)
        {
            return;
        }

        Vector3 start = firePoint ? firePoint.position : transform.position;
        // The aim is taken at fire time rather than in StartAttack, so the fan follows wherever
        // the unit looks once the chant ends.
        float centerAngle = BratavexUtility.GetAngleFromVector(CurrentLookingPosition - (Vector2)start);
        // The fan is centred on the target: 3 bullets at 30 degrees go out at -15, 0 and 15.
        float step = bulletCount > 1 ? spreadAngle / (bulletCount - 1) : 0f;
        // With one bullet, step and offset are both zero, so it flies straight at the looking
        // position; a bulletCount of zero or less fires nothing.
        float firstAngle = centerAngle - (bulletCount > 1 ? spreadAngle * 0.5f : 0f);

        for (int i = 0; i < bulletCount; i++)
        {
            // end lies one unit from start along this bullet's angle and only gives the spawn its
            // direction.
            Vector3 end = start + BratavexUtility.GetVector3FromAngle(firstAngle + step * i);
            Bullet.Pool.Spawn(bulletPrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
                RequestStandardDamage() * damageRatio, 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                fireHeight, start, end);
        }
    }

    private void EndAttack()
    {
        // The guard keeps a repeated EndAttack, such as a cancel after the coroutine already
        // finished, from touching CanMove while no attack is running.
        if (IsAttacking)
        {
            IsAttacking = false;
            CanMove = true;
        }

        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // Stopping the coroutine first keeps it from firing or calling EndAttack after the cancel.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }
}
