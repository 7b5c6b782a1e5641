/*
 * Drives a golem unit's charge attack. ChargeAttack runs on the server: it aims the charge, turns
 * on super armor and sends RPCs that freeze steering, start the ready animation and draw a warning
 * line on clients. StartCharge then sets isCharging, and Update moves the unit along chargeDir. On
 * the server, Update also bounces the unit off walls, fires scattered projectiles and keeps one
 * melee hitbox alive. The charge ends after a set number of crashes or when the unit stalls, and
 * EndAttackAnimation or CancelCurrentAction restore steering and facing on clients.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public class Unit_GolemBall : UnitAvatar
{
    [Header("Charge")]
    public NewWeaponFireData chargedFireData;
    public StudioEventEmitter crashSoundEvent;
    /// <summary>
    /// Server-owned flag, mirrored to clients, that drives the ATTACK_READY to ATTACK_CYCLE to IDLE
    /// animation transitions and the per-frame charge logic in Update.
    /// </summary>
    [SyncVar] public bool isCharging;

    public bool NetworkisCharging
    {
        get => isCharging;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isCharging, 70368744177664uL, null);
    }

    /// <summary>
    /// Hitbox that travels with the charge. It is created once per charge in Update and despawned
    /// when the charge ends or is cancelled.
    /// </summary>
    private MeleeCollision currentChargedAttack;
    UI_AOEWarning_MeleeAttackLine attackWarningObject;
    private Vector3 prevPos;

    [Header("Fire Projectile")]
    public bool isCreateProjectile;
    public GameObject projectilePrefab;
    public GameObject projectileCreateFxPrefab;

    private int hitCount;

    protected override void Update()
    {
        base.Update();

        // The warning is despawned by its own lifetime, so the stale reference is dropped here and
        // CancelCurrentAction does not despawn it a second time.
        if (attackWarningObject && !attackWarningObject.IsSpawned) attackWarningObject = default;

        if (isCharging)
        {
            if (chargingFxTimer.Update(Time.deltaTime))
            {
                if (chargingFxByDirection.Length > 0)
                {
                    float betweenAngle = 360f / chargingFxByDirection.Length;
                    // The angle is shifted by half a sector so each FX slot is centred on its
                    // direction. With 8 entries the sector is 45, and a charge angle of 350
                    // becomes 372.5, giving slot 8, which wraps to slot 0.
                    float chargeAngle = chargeDir.GetAngleFromVector() + betweenAngle * 0.5f;
                    if (chargeAngle < 0f) chargeAngle += 360f;

                    int slot = Mathf.FloorToInt(chargeAngle / betweenAngle);
                    if (slot >= chargingFxByDirection.Length) slot = 0;

                    SpriteFx.Pool.Spawn(chargingFxByDirection[slot], transform.position);
                }
            }

            if (isServer)
            {
                if (isCreateProjectile)
                {
                    if (projectileTimer.Update(Time.deltaTime))
                    {
                        // The Vector2 offset is widened with z = 0, and the landing point is a
                        // random spot within projectileThrowPower units (2.5 by default) of the
                        // spawn point.
                        Vector3 spawnPos = transform.position + (Vector3)projectileOffset;
                        Vector3 endPos = spawnPos + (Vector3)Random.insideUnitCircle * projectileThrowPower;

                        Bullet.Pool.Spawn(projectilePrefab, spawnPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, spawnPos, endPos, default, default, 0f, EDamageElementalType.Physical, true);

                        // Only the server spawns the bullet, so clients get the muzzle effect
                        // through an RPC instead.
                        if (projectileCreateFxPrefab != null) RpcPlayProjectileFx(spawnPos);
                    }
                }

                if (currentChargedAttack == null)
                {
                    // Until the callback stores a MeleeCollision, this runs again on each server
                    // frame. The as-cast leaves the field null if the created attack is some other
                    // type.
                    chargedFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, CurrentLookingPosition, 0f, (idx, createdAttack) => {
                        currentChargedAttack = createdAttack as MeleeCollision;
                    });
                }

                if (chargeMinTimer.Check())
                {
                    bool forceChangeAnim = false;
                    bool crashed = false;
                    // Only one wall is handled per frame because of the else-if chain. The
                    // matching axis is forced to point away from the wall, so (-0.6, 0.8) hitting
                    // the left side becomes (0.6, 0.8).
                    if (TopdownRigidbody.collisions.left)
                    {
                        crashed = true;
                        chargeDir.x = Mathf.Abs(chargeDir.x);
                    }
                    else if (TopdownRigidbody.collisions.right)
                    {
                        crashed = true;
                        chargeDir.x = -Mathf.Abs(chargeDir.x);
                    }
                    else if (TopdownRigidbody.collisions.above)
                    {
                        crashed = true;
                        chargeDir.y = -Mathf.Abs(chargeDir.y);
                    }
                    else if (TopdownRigidbody.collisions.below)
                    {
                        crashed = true;
                        chargeDir.y = Mathf.Abs(chargeDir.y);
                    }

                    if (crashed)
                    {
                        crashSoundEvent.Play();
                        TopdownRigidbody.Direction = chargeDir.x;

                        ++hitCount;
                        // bounceCount must be non-zero for this modulo. With the default of 5, the
                        // fifth and tenth crashes force the charge to end.
                        if (hitCount % bounceCount == 0) forceChangeAnim = true;
                    }

                    // animation 종료조건
                    Vector3 diff = transform.position - prevPos;
                    float diffDist = diff.magnitude;
                    // Movement is measured against prevPos, which is set right after the last move
                    // request. The stuck timer only counts down on frames moving slower than 1 unit
                    // per second and is reset on any frame that moves faster.
                    if (forceChangeAnim || (diffDist < Time.deltaTime && stopCheckTimer.Update(Time.deltaTime)))
                    {
                        // Ending the charge here also releases super armor and the hitbox, and the
                        // !isCharging transition returns the animation to IDLE.
                        isCharging = false;
                        EndAttackAnimation();
                        TurnOffSuperArmor();

                        if (currentChargedAttack != default)
                        {
                            currentChargedAttack.Despawn();
                            currentChargedAttack = default;
                        }
                    }
                    else if (diffDist >= Time.deltaTime)
                    {
                        stopCheckTimer.SetTimer(0f);
                    }
                }
                else
                {
                    chargeMinTimer.AddTimer(Time.deltaTime);
                }

                if (transformAuthority && isCharging)
                {
                    // Skipped on the frame the charge ends because isCharging was just cleared.
                    // prevPos records the position right after the move request, for the next
                    // frame's stall check.
                    TopdownRigidbody.RequestMove(chargingMoveSpeed * Time.deltaTime * chargeDir);
                    prevPos = transform.position;
                }
            }
        }
    }

    [Header("Golem Ball")]
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();
    /// <summary>
    /// Effect prefabs spaced evenly around 360 degrees, with slot 0 centred on angle 0, and spawned
    /// every chargingFxTimer tick while charging.
    /// </summary>
    public GameObject[] chargingFxByDirection = new GameObject[0];
    private Timer chargingFxTimer = new Timer(0.1f);

    private Vector2 chargeDir = Vector2.zero;
    public float chargingMoveSpeed = 10f;

    private Trigger chargeAttackTrigger = new Trigger();
    /// <summary>
    /// Grace period after StartCharge. Until it passes, crash bouncing and the stop checks in
    /// Update are skipped and it only accumulates frame time.
    /// </summary>
    private Timer chargeMinTimer = new Timer(0.5f, false, false);
    private Timer stopCheckTimer = new Timer(2f);

    public int bounceCount = 5;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var result = base.SetAnimationTransition();

        result.Add(new FSMTransitionMetadata("IDLE", "MOVE", () => IsAvailableMoveByInput));
        result.Add(new FSMTransitionMetadata("MOVE", "IDLE", () => !IsAvailableMoveByInput));
        // chargeAttackTrigger is set on every client by RpcSetChargeAttackAnimation, so the ready
        // pose starts from either idle or move.
        result.Add(new FSMTransitionMetadata("IDLE", "ATTACK_READY", () => chargeAttackTrigger.IsTriggered()));
        result.Add(new FSMTransitionMetadata("MOVE", "ATTACK_READY", () => chargeAttackTrigger.IsTriggered()));
        result.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK_CYCLE", () => isCharging, true));
        result.Add(new FSMTransitionMetadata("ATTACK_CYCLE", "IDLE", () => !isCharging));

        return result;
    }

    [ClientRpc]
    public void RpcSetChargeAttackAnimation()
    {
        chargeAttackTrigger.SetValue(true);
    }

    protected override void DieClientside()
    {
        base.DieClientside();

        if (breakFxFragments.Count > 0)
        {
            foreach (var fragment in breakFxFragments)
            {
                // Fragments are moved to the unit's parent before being shown, so they stay in the
                // scene apart from the dying unit's hierarchy.
                fragment.transform.SetParent(transform.parent);
                fragment.gameObject.SetActive(true);
            }
        }
    }

    [ClientRpc]
    public void RpcSetSteeringSpeed(float value)
    {
        steeringSpeed = value;
    }

    [ClientRpc]
    public void RpcSetLookAtAimedDir(bool value)
    {
        lookAtAimedDir = value;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        EndAttackAnimation();
        // isCharging is a server-owned SyncVar, so only the server clears it, while the local
        // trigger is reset everywhere.
        if (isServer) isCharging = false;
        chargeAttackTrigger.SetValue(false);

        if (attackWarningObject)
        {
            attackWarningObject.Despawn();
            attackWarningObject = default;
        }

        if (currentChargedAttack)
        {
            currentChargedAttack.Despawn();
            currentChargedAttack = default;
        }

        // Sent even when EndAttackAnimation returned early because IsAttacking was already false,
        // so clients always regain steering and aimed facing after a cancel.
        if (isServer)
        {
            RpcSetLookAtAimedDir(true);
            RpcSetSteeringSpeed(1f);
        }
    }

    public Vector2 projectileOffset = Vector2.zero;

    public Timer projectileTimer = new Timer(0.5f);
    public float projectileThrowPower = 2.5f;

    public bool IsAttacking { get; private set; }

    public void BeginAttackAnimation()
    {
        if (!isServer) return;

        IsAttacking = true;
    }

    public void EndAttackAnimation()
    {
        if (!isServer) return;
        // This guard makes the restoring RPCs go out once per attack, even if both the stop check
        // and a cancel call this method.
        if (IsAttacking == false) return;

        IsAttacking = false;
        RpcSetSteeringSpeed(1f);
        RpcSetLookAtAimedDir(true);
    }

    public void ChargeAttack()
    {
        if (!isServer) return;
        // Blocks a second charge while one is in progress. Super armor is 25% of MaxHp, so 400 HP
        // gives 100.
        if (IsAttacking) return;

        TurnOnSuperArmor(MaxHp * 0.25f);
        IsAttacking = true;
        // The direction is fixed at this moment and changed afterwards only by wall bounces. If
        // the unit is looking at its own position, normalizing gives a zero vector and the charge
        // does not move.
        chargeDir = (CurrentLookingPosition - (Vector2)transform.position).normalized;
        RpcSetSteeringSpeed(0f);
        RpcSetLookAtAimedDir(false);
        RpcSetChargeAttackAnimation();
        RpcCreateChargeAttackWarning();
    }

    public void StartCharge()
    {
        if (!isServer) return;

        isCharging = true;
        // Restarts the grace timer so each charge gets its full delay before bounces or stop
        // checks apply.
        chargeMinTimer.SetTimer(0f);
    }

    [ClientRpc]
    public void RpcCreateChargeAttackWarning()
    {
        // Drawn when no CombatManager exists or it allows warnings for this unit. Each client
        // computes the angle from its own CurrentLookingPosition, and the line's width comes from
        // the charged attack's projectile size.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            float angle = (CurrentLookingPosition - (Vector2)transform.position).normalized.GetAngleFromVector();
            Vector2 attackWarningSize = new Vector2(chargedFireData.GetProjectileSize(angle).x, 8f);
            attackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, attackWarningSize, angle, 0.75f, 0.5f, AOEWarningFactory.HostileWarningColor);
        }
    }

    [ClientRpc]
    public void RpcPlayProjectileFx(Vector3 position)
    {
        if (projectileCreateFxPrefab != null)
        {
            SpriteFx.Pool.Spawn(projectileCreateFxPrefab, position);
        }
    }
}
