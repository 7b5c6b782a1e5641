/*
 * Runs the archer's ranged attack on the server. StartAttack raises IsAttacking and sets the
 * attack phase, then tells clients to play the attack animation. While the flag stays up, each
 * server Update fires an arrow whenever fireIntervalTimer reports it is due. StopAttack, death or
 * CancelCurrentAction lowers the flag and ends the loop. Each arrow aims at
 * CurrentLookingPosition, strays by a random angle, and is spawned through Bullet.Pool.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A haunted bow that looses arrows at its looking position for as long as its AI holds the
/// trigger (StartAttack to StopAttack).
/// </summary>
public class Unit_SoulWeapon_Archer : UnitAvatar
{
    [Header("Soul Weapon Archer")]
    public GameObject arrowPrefab;
    public Transform firePoint;
    public float fireHeight = 0.5f;
    public float arrowSpread = 5f;
    public float damageRatio = 1f;
    public Timer fireIntervalTimer = new Timer(0.33f);

    /// <summary>
    /// Set and read on the server; no sync attribute carries it to clients.
    /// </summary>
    public bool IsAttacking { get; private set; }

    private Trigger attackAnimationTrigger = new Trigger();

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        // The movement and attack transitions are added on top of the base list. ATTACK is entered
        // from IDLE or MOVE through attackAnimationTrigger, which the client RPC sets, and is left
        // when IsAttacking goes false.
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !IsAttacking), false));
        return buffer;
    }

    public void StartAttack()
    {
        // A repeated call while already attacking returns here, so it neither resets the fire
        // timer nor sends the animation trigger again.
        if (IsAttacking)
        {
            return;
        }

        IsAttacking = true;
        // The phase goes straight to Fire with no Ready step, because the first arrow leaves at
        // once.
        attackPhase = EMonsterAttackPhase.Fire;
        // The first arrow leaves on the next update.
        fireIntervalTimer.Ratio = 1f;
        RpcSetAttackAnimationTrigger();
    }

    public void StopAttack()
    {
        // Only the flag and the phase are cleared; the timer keeps its progress, and the next
        // StartAttack overwrites it anyway.
        IsAttacking = false;
        attackPhase = EMonsterAttackPhase.None;
    }

    [ClientRpc]
    private void RpcSetAttackAnimationTrigger()
    {
        attackAnimationTrigger.SetValue(true);
    }

    protected override void Update()
    {
        base.Update();

        // Only the server counts the interval and fires; on clients, Update ends after
        // base.Update.
        if (!isServer || !IsAttacking)
        {
            return;
        }

        // A unit that dies during the attack ends the loop here instead of firing.
        if (IsDead)
        {
            StopAttack();
            return;
        }

        if (fireIntervalTimer.Update(Time.deltaTime))
        {
            FireArrow();
        }
    }

    private void FireArrow()
    {
        // Without a prefab or a pool, the shot is skipped, but the timer keeps running, so firing
        // goes on once both exist.
        if (!arrowPrefab || Bullet.Pool == null)
        {
            return;
        }

        // Falls back to the unit's own position when no fire point is assigned.
        Vector3 start = firePoint ? firePoint.position : transform.position;
        Vector2 dir = CurrentLookingPosition - (Vector2)start;
        // Each arrow strays a little to either side.
        float angle = BratavexUtility.GetAngleFromVector(dir) + Random.Range(-arrowSpread, arrowSpread);
        // With arrowSpread 5, the angle strays by up to 5 either way from the direction toward the
        // looking position.
        Vector3 end = start + BratavexUtility.GetVector3FromAngle(angle);

        // Each arrow deals RequestStandardDamage() times damageRatio; for example, 10 standard
        // damage at ratio 1.5 gives 15.
        Bullet.Pool.Spawn(arrowPrefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
            RequestStandardDamage() * damageRatio, 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            fireHeight, start, end);
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        // Cancelling also lowers IsAttacking, so an interrupted archer stops shooting.
        StopAttack();
    }
}
