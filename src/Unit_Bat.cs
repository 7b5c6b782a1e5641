/*
 * Runs a networked flying enemy that shows a straight-line warning before firing a ranged attack.
 * On server start it puts the rigidbody into flight and raises an airborne-control counter, which
 * Die lowers again. StartAttack sends an RPC that triggers the IDLE to ATTACK animation
 * transition, stops movement and has clients draw the warning line. On the server, FireAnimation
 * spawns the attack and EndAttackAnimation restores movement. Taking a hit ends the attack early,
 * and cancelling the current action removes the warning.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Unit_Bat : UnitAvatar
{
    [Header("Attack")]
    public Timer attackTimer = new(2);
    public Transform attackPoint;
    public float attackWarningTime = 1;
    public NewWeaponFireData fireData;
    public GameObject emojiPrefab;
    UI_AOEWarning_RangeAttackLine attackWarningObject;
    Trigger attackAnimationTrigger = new();
    public Timer callingStartDelayTimer = new(2, false, false);
    public float callingDistance = 5;

    RaycastHit2D[] cachedHits = new RaycastHit2D[20];

    public bool IsAttacking { get; private set; }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if(isServer)
            {
            TopdownRigidbody.SetFlyState(true);
            // Paired with the decrement in Die, so one start and one death leave the counter where
            // it began.
            TopdownRigidbody.NetworkexternalForceAirborneControl++;
        }
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        if (fireData && attackPoint)
            fireData.DrawGizmos(attackPoint.position);
    }

    protected override void Update()
    {
        base.Update();
        callingStartDelayTimer.AddTimer(Time.deltaTime);
        if(attackWarningObject != null)
            {
            // The warning was despawned elsewhere, so drop the stale reference and skip re-aiming
            // this frame.
            if(!attackWarningObject.IsSpawned)
                {
                attackWarningObject = null;
                return;
            }
            var towards = (Vector3)CurrentLookingPosition - transform.position;
            // Re-aims the line every frame at a fixed length of 5. For example, looking 10 units
            // to the right gives a line from the bat to 5 units to its right.
            attackWarningObject.SetFromTo(transform.position, transform.position + towards.normalized * 5);
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var basic = base.SetAnimationTransition();
        basic.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false));
        // This criterion always passes, so no condition in this class holds the state machine in
        // ATTACK.
        basic.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));
        return basic;
    }

    public override void OnStartHitFeedback(int hitLevel)
    {
        base.OnStartHitFeedback(hitLevel);
        // Being hit cancels the attack state, which only takes effect on the server.
        EndAttackAnimation();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
        if(attackWarningObject)
            {
            attackWarningObject.Despawn();
            attackWarningObject = null;
        }
    }

    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        base.Die(hitLevel, diedFrom);
        TopdownRigidbody.SetFlyState(false);
        TopdownRigidbody.NetworkexternalForceAirborneControl--;
    }


    public void StartAttack()
    {
        // Further calls do nothing until EndAttackAnimation clears IsAttacking.
        if(!IsAttacking)
            {
            RpcAttack();
            IsAttacking = true;
            CanMove = false;
            attackPhase = EMonsterAttackPhase.Ready;
            CreateAttackWarning();
        }
    }

    public void CreateAttackWarning()
    {
        if(!isServer) return;
        RpcCreateAttackWarning();

    }

    [ClientRpc]
    void RpcCreateAttackWarning()
    {
        // Removes any earlier warning first, so each bat shows at most one line.
        if(attackWarningObject != null)
            {
            attackWarningObject.Despawn();
            attackWarningObject = null;
        }
        // The line is drawn when there is no CombatManager, or when the manager allows this bat's
        // warning to be shown.
        if(!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
            attackWarningObject = AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + ((Vector3)CurrentLookingPosition - transform.position).normalized * 5, AOEWarningFactory.HostileWarningColor, attackWarningTime);
    }

    [ClientRpc]
    public void RpcAttack()
    {
        attackAnimationTrigger.SetValue(true);
    }

    public void EndAttackAnimation()
    {
        if(!isServer) return;
        if(IsAttacking)
            {
            IsAttacking = false;
            CanMove = true;
            attackPhase = EMonsterAttackPhase.None;
        }
    }

    public void FireAnimation()
    {
        if(!isServer) return;
        CreateAttack();
        // IsAttacking stays true here, and movement is restored only by EndAttackAnimation.
        attackPhase = EMonsterAttackPhase.EndOfAttack;

    }

    public void CreateAttack()
    {
        if(!isServer) return;
        // The attack starts at attackPoint and is aimed at CurrentLookingPosition.
        fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, attackPoint.position, CurrentLookingPosition, TopdownActor.YPos);
    }

}
