/*
 * Runs an enemy that fires three projectiles in roughly evenly spaced random directions. The
 * server's Attack picks the angles, locks movement and sends them to clients. On clients, the RPC
 * triggers the ATTACK animation and draws a short warning line per angle. Animation events then
 * call FireAnimation, where the server spawns and records the projectiles, and EndAttackAnimation,
 * which also runs on hit feedback, to unlock movement. On death the server removes every recorded
 * projectile that is still alive.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_RabbitFanatic : UnitAvatar
{
    public NewWeaponFireData fireData;
    public Transform firePoint;
    /// <summary>
    /// Radius of the random jitter on the aim point; it changes only how far the projectiles
    /// travel, not their direction.
    /// </summary>
    public float aimErrorRadius = 0.6f;
    public float bulletSpreadAngle = 20f;
    /// <summary>
    /// Angles for the current attack, set only by RpcAttackAnimation and read by FireAnimation.
    /// </summary>
    private float[] bulletAngles;
    private Trigger attackAnimationTrigger = new Trigger();

    /// <summary>
    /// Projectiles spawned by this unit, kept so that Die can remove them.
    /// </summary>
    private List<ProjectileBase> projectileList = new List<ProjectileBase>();

    public bool IsAttacking
    {
        get; private set;
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var lvDefault = base.SetAnimationTransition();

        lvDefault.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        lvDefault.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));

        // Either movement state can enter ATTACK once RpcAttackAnimation sets the trigger.
        lvDefault.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        lvDefault.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        lvDefault.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));

        return lvDefault;
    }

    public override void OnStartHitFeedback(int hitLevel)
    {
        base.OnStartHitFeedback(hitLevel);

        // Being hit ends the attack state so the unit can move again.
        EndAttackAnimation();
    }

    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        base.Die(hitLevel, diedFrom);

        // Projectile cleanup happens only on the server.
        if (!isServer)
        {
            return;
        }

        if (projectileList.Count > 0)
        {
            foreach (var lvProjectile in projectileList)
            {
                if (lvProjectile != null)
                {
                    // Bullets are removed through their own DestroySelf; other projectiles are
                    // despawned.
                    if (lvProjectile is Bullet)
                    {
                        (lvProjectile as Bullet).DestroySelf(true);
                    }
                    else
                    {
                        lvProjectile.Despawn();
                    }
                }
            }
        }

        projectileList.Clear();
    }

    [Server]
    public void Attack()
    {
        // 이미 이 몹이 공격중이라면 반환
        if (IsAttacking)
        {
            return;
        }

        // 공격 상태 진입
        IsAttacking = true;

        // 이동 제한
        CanMove = false;

        // 난수를 통해 임의의 방향에 대한 각도를 가져옴
        var lvRandomOffset = UnityEngine.Random.Range(0f, 120f);
        // Three angles, one in each 60° window around 0, 120 and 240 degrees, all shifted together
        // by lvRandomOffset. Example: offset 40 with draws -10, 110 and 250 gives 30, 150 and 290.
        var lvAngles = new float[]
        {
            (Random.Range(-30f, 30f) + lvRandomOffset),
            (Random.Range(90f, 150f) + lvRandomOffset),
            (Random.Range(210f, 270f) + lvRandomOffset),
        };

        // 공격
        RpcAttackAnimation(lvAngles);

        attackPhase = EMonsterAttackPhase.Ready;
    }

    [ClientRpc]
    public void RpcAttackAnimation(float[] angles)
    {
        attackAnimationTrigger.SetValue(true);

        bulletAngles = angles;

        if (bulletAngles != null)
        {
            for (var lnI = 0; lnI < bulletAngles.Length; lnI++)
            {
                // Each warning line runs 3 units from the fire point along one angle and is given
                // 0.5 as its last argument.
                AOEWarningFactory.CreateAoe_RangeAttackLine(firePoint.position, firePoint.position + BratavexUtility.GetVector3FromAngle(bulletAngles[lnI]) * 3, AOEWarningFactory.HostileWarningColor, 0.5f);
            }
        }
    }

    public void EndAttackAnimation()
    {
        // 애니메이션 재생 종료시 호출되는 함수

        // 공격 상태 이탈
        if (IsAttacking)
        {
            IsAttacking = false;

            CanMove = true;
            attackPhase = EMonsterAttackPhase.None;
        }
    }

    public void FireAnimation()
    {
        // 사격하는 순간 호출되는 함수
        if (isServer && fireData != null)
        {
            // Only the length of this jittered aim vector is used, as the range for every
            // projectile.
            var lvAngle = (Vector3)(CurrentLookingPosition + UnityEngine.Random.insideUnitCircle * aimErrorRadius) - firePoint.position;
            var lvMagnitude = lvAngle.magnitude;

            for (int lnI = 0; lnI < bulletAngles.Length; lnI++)
            {
                fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, firePoint.position, firePoint.position + BratavexUtility.GetVector3FromAngle(bulletAngles[lnI]) * lvMagnitude, TopdownActor.size.y * 0.5f, (int idx, ProjectileBase projectile) =>
                {
                    projectileList.Add(projectile);
                });
            }
        }

        attackPhase = EMonsterAttackPhase.EndOfAttack;
    }

    public void CreateCastCircle()
    {
        // Spawns the curse casting circle just above the unit's position and parents it to the
        // unit so it follows the unit.
        var lvAnim = SpriteFx.Pool.Spawn(ActiveSkillDatabase.FindCastingCircleByClass(EMagicClass.Curse), transform.position + new Vector3(0, 0.001f));
        lvAnim.SetParent(transform);
        lvAnim.SetBodyYPos(TopdownActor.CenterYPos);
        if (lvAnim.overrideAnimationTransition)
        {
            (lvAnim.overrideAnimationTransition as SpriteFxAnimation_MagicCircle).EndRequest = true;
        }
    }
}
