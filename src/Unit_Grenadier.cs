/*
 * Controls a ranged enemy that shows aim warnings, plays one of two attack animations, and fires a
 * spread of projectiles from the server. Attack marks the unit busy and sends clients an animation
 * choice and the warning lines. Update then keeps those lines aimed at the look target until they
 * despawn. FireAnimation launches the shots and clears the attack phase; cancelling the action
 * removes the warnings and ends the attack. Projectiles that hit can put a debuff on the target.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_Grenadier : UnitAvatar
{
    [Header("Grenadier")]
    public NewWeaponFireData fireData;
    /// <summary>
    /// Radius of the random offset added to each shot's aim point.
    /// </summary>
    public float aimErrorRadius = 0.6f;
    public int fireCount = 1;
    public float multiShotAngle = 5;

    [Header("탄환 버프 & 디버프")]
    public CharacterDebuff bulletDebuffPrefab = null;
    public float debuffAmplify = 1f;

    [Header("두번 공격 기능")]
    public bool canAttackTwice = false;

    [Header("공격 경고 시간")]
    public bool showAttackWarning = true;
    public float attackWarningTime = 0.5f;
    public bool IsAttacking
    {
        get; private set;
    }
    private List<UI_AOEWarning_RangeAttackLine> warningInstances = new List<UI_AOEWarning_RangeAttackLine>();
    private Trigger attackAnimationTrigger = new Trigger();
    private Trigger attackTwiceAnimationTrigger = new Trigger();


    protected override void Update()
    {
        base.Update();

        // The spread is rebuilt from the number of live warnings, 10 degrees apart and centred on
        // the look direction. Despawned entries are removed in place, and i is stepped back so the
        // next entry is not skipped.
        if(warningInstances.Count > 0)
        {
            var angleStep = 10;
            var halfAngle = (angleStep * (warningInstances.Count - 1)) * 0.5f;
            var attackDir = CurrentLookingPosition - (Vector2)transform.position;
            var angleFromVector = BratavexUtility.GetAngle(attackDir);
            for (int i = 0; i < warningInstances.Count; i++)
            {
                if(warningInstances[i].IsSpawned)
                {
                    var dir = BratavexUtility.GetVector3FromAngle(angleFromVector + (-halfAngle + (angleStep * i)));

                    // Line length is the target distance plus 1, capped at 4. A target 2 units
                    // away gives 3; one 5 units away gives 4.
                    var range = 4f;
                    if(attackDir.magnitude + 1f < range)
                    {
                        range = attackDir.magnitude + 1;
                    }
                    
                    warningInstances[i].SetFromTo(transform.position, transform.position + (dir * range));
                }
                else
                {
                    warningInstances.RemoveAt(i--);
                }
            }
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var baseConditions = base.SetAnimationTransition();

        baseConditions.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));

        baseConditions.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        baseConditions.Add(new FSMTransitionMetadata("IDLE", "ATTACK",
            new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));

        baseConditions.Add(new FSMTransitionMetadata("MOVE", "ATTACK",
            new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));

        baseConditions.Add(new FSMTransitionMetadata("ATTACK", "IDLE", 
            new FSMTransitionCriteria(() => true),
            activateOnEnd: true));

        // The second attack animation and its transitions exist only when canAttackTwice is set.
        if(canAttackTwice)
        {
            baseConditions.Add(new FSMTransitionMetadata("IDLE", "ATTACKTWICE",
                new FSMTransitionCriteria(attackTwiceAnimationTrigger.IsTriggered)));

            baseConditions.Add(new FSMTransitionMetadata("MOVE", "ATTACKTWICE",
                new FSMTransitionCriteria(attackTwiceAnimationTrigger.IsTriggered)));

            baseConditions.Add(new FSMTransitionMetadata("ATTACKTWICE", "IDLE", 
                new FSMTransitionCriteria(() => true),
                activateOnEnd: true));

        }

        return baseConditions;
    }

    /// <summary>
    /// Clears every warning line and the attack state when the action is cancelled.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        if(warningInstances.Count > 0)
        {
            for (int i = 0; i < warningInstances.Count; i++)
            {
                warningInstances[i].Despawn();    
            }
            warningInstances.Clear();
        }

        EndAttackAnimation();
    }

    /// <summary>
    /// Random.Range(0,3) yields 0, 1 or 2, so with canAttackTwice one attack in three uses the
    /// second animation.
    /// </summary>
    public void Attack()
    {
        if (IsAttacking == false)
        {
            IsAttacking = true;
            RpcSetAttackTrigger(Random.Range(0,3));
            attackPhase = EMonsterAttackPhase.Ready;

            if(showAttackWarning) RpcCreateAttackWarning();
        }
    }

    [ClientRpc] void RpcSetAttackTrigger(int type)
    {
        if (canAttackTwice)
        {
            if (type == 0)
            {
                attackTwiceAnimationTrigger.SetValue(true);
            }
            else
            {
                attackAnimationTrigger.SetValue(true);
            }
        }
        else
        {
            attackAnimationTrigger.SetValue(true);
        }
    }
    [ClientRpc]
    private void RpcCreateAttackWarning()
    {
        // Earlier warnings are removed first, so only one set of lines exists at a time.
        if(warningInstances.Count > 0)
        {
            for (int i = 0; i < warningInstances.Count; i++)
            {
                warningInstances[i].Despawn();    
            }
            warningInstances.Clear();
        }

        if (CombatManager.Instance == false || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            // Example with fireCount 3: halfAngle is 10, so lines point at -10, 0 and +10 degrees
            // from the look direction.
            var angleStep = 10;
            var halfAngle = (angleStep * (fireCount - 1)) * 0.5f;
            var attackDir = CurrentLookingPosition - (Vector2)transform.position;
            var angleFromVector = BratavexUtility.GetAngle(attackDir);
            for (int i = 0; i < fireCount; i++)
            {
                var dir = BratavexUtility.GetVector3FromAngle(angleFromVector + (-halfAngle + (angleStep * i)));
                
                var range = 4f;
                if(attackDir.magnitude + 1f < range)
                {
                    range = attackDir.magnitude + 1;
                }

                warningInstances.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, 
                    transform.position + (dir * range),
                AOEWarningFactory.HostileWarningColor, attackWarningTime));
            }
        }
    }

    public void EndAttackAnimation()
    {
        if (IsAttacking)
        {
            IsAttacking = false;
            attackPhase = EMonsterAttackPhase.None;
        }
    }

    public void FireAnimation()
    {
        if(isServer)
        {
            // This local count sets how many times each direction fires, 2 when the custom stat is
            // positive. The spread width still comes from the fireCount field.
            int fireCount = 1;
            if (GetCustomStatUnsafe("JELLYFISHDOUBLEATTACK") > 0)
            {
                fireCount++;
            }
            StartCoroutine(CreateAttackCoroutineServer(fireCount));
        }
        // Runs on clients too, so every side leaves the firing phase.
        attackPhase = EMonsterAttackPhase.None;
    }

    private IEnumerator CreateAttackCoroutineServer(int count)
    {
        // The spread uses the fireCount field, while the parameter count repeats each direction.
        // With count 2, each pair is 0.2 s apart, and the wait also runs before moving on to the
        // next direction.
        float fireOffset = 10f;
        float halfAngle = (fireOffset * (fireCount - 1)) * 0.5f;
        Vector2 lookDelta = (CurrentLookingPosition - (Vector2)transform.position);
        // Shots start 0.42 units ahead of the unit toward the target.
        Vector2 pos = (Vector2)transform.position + (lookDelta.normalized * 0.42f);
        float lookAngle = BratavexUtility.GetAngle(lookDelta);
        // The flag passed to CreateAttack is set when the unit's leader is a player.
        bool onTransparent = NetworkLeader != null && (NetworkLeader is PlayerAvatar);

        for (int i = 0; i < fireCount; i++)
        {
            var fireDir = BratavexUtility.GetVector2FromAngle(lookAngle + (-halfAngle + (fireOffset * i)));

            // Each aim point lies at the target's distance along the rotated direction before the
            // random error is added.
            var fireTo = pos + (fireDir * lookDelta.magnitude);

            for (int j = 0; j < count; j++)
            {
                fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", onTransparent, this,
                pos, fireTo + Random.insideUnitCircle * aimErrorRadius,
                    height : TopdownActor.size.y * 0.5f + this.TopdownRigidbody.YPosition, onAttack : OnAttack);
                
                if(count > 1)
                {
                    yield return new WaitForSeconds(0.2f);
                }
            }
            
        } 
    }

    private void OnAttack(CombatBehaviour target, DamageInstance damage, ProjectileBase projectile)
    {
        if (bulletDebuffPrefab == null)
            return;

        if (target is UnitAvatar avatar)
        {
	        // The debuff is credited to the leader when there is one, otherwise to this unit.
	        if (NetworkLeader != null )
	        {
		        avatar.ApplyDebuff(bulletDebuffPrefab , NetworkLeader);
	        }
	        else
	        {
                avatar.ApplyDebuff(bulletDebuffPrefab , this);
	        }
        }
    }
}
