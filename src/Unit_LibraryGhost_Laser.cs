/*
 * Runs a networked enemy unit that fires a laser beam which turns slowly after its target. On the
 * server, Attack locks movement and sends RPCs that zero steering, draw a warning line and set the
 * attack animation trigger. While a laser exists, the server's Update pins it to the fire point
 * and turns it toward AimedPosition at a capped rate. The body, unlit and attack-effect animators
 * share the READY, START, CYCLE and END states, and CYCLE ends once the laser is null or
 * destroyed. Cancelling removes the warning and the laser, restores movement and stops the sound.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Unit_LibraryGhost_Laser : UnitAvatar
{
    [Header("Library Ghost Laser")] 
    public Transform firePoint;
    public Bullet laserPrefab;
    Bullet curLaser;

    public StudioEventEmitter laserSoundEvent;

    public float laserTurnSpeed = 0.05f;

    Trigger attackAnimationTrigger = new Trigger();
    Trigger hitFeedbackUnlitAnimationTrigger = new Trigger();

    UI_AOEWarning_RangeAttackLine warningInstance;

    public Animator2D_Basic unlitAnimator;
    public Animator2D_Basic attackFxAnimator;

    public bool IsAttacking { get; private set; }

    protected override void Update()
    {
        base.Update();

        if (isServer)
        {
            // if attacking
            if (curLaser && !curLaser.DestroyModule.IsDestroyed)
            {
                // rotate the laser
                var targetDir = AimedPosition - GetFirePos();
                var targetAng = BratavexUtility.GetAngle(targetDir);

                // The laser is moved back to the fire point every frame, so it stays attached
                // while the unit moves.
                curLaser.transform.position = GetFirePos();

                // Only a laser move module can be turned, so any other module only gets
                // repositioned.
                if (curLaser.MoveModule as BulletMoveModule_Laser is { } laserModule)
                {
                    var curDeg = laserModule.GetBodyAngle();
                    var deltaDeg = Mathf.DeltaAngle(curDeg, targetAng);
                    // The step is the angle gap, capped at laserTurnSpeed, with the gap's sign,
                    // times deltaTime. With speed 0.05, a 30 degree gap and deltaTime 0.02, the
                    // beam turns 0.05 * 0.02 = 0.001 degrees this frame.
                    laserModule.SetLaserAngle(curDeg + Mathf.Clamp(Mathf.Abs(deltaDeg), 0, laserTurnSpeed) * Mathf.Sign(deltaDeg) * Time.deltaTime, false);
                }
            }
        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var transitions = base.SetAnimationTransition();

        // The RPC sets this trigger, and the body animator leaves IDLE when it fires. Later states
        // advance on a condition that is always true.
        transitions.Add(new FSMTransitionMetadata("IDLE", "ATTACK_READY", () => attackAnimationTrigger.IsTriggered(), false));
        transitions.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK_START", () => true, true));
        transitions.Add(new FSMTransitionMetadata("ATTACK_START", "ATTACK_CYCLE", () => true, true));
        transitions.Add(new FSMTransitionMetadata("ATTACK_CYCLE", "ATTACK_END", () => curLaser == null || curLaser.DestroyModule.IsDestroyed));
        transitions.Add(new FSMTransitionMetadata("ATTACK_END", "IDLE", () => true, true));

        return transitions;
    }

    protected override void Start()
    {
        base.Start();

        // The unlit overlay copies the body's death, hit and attack states. Its attack starts when
        // the main animator reaches ATTACK_READY, not from the trigger, so the two stay in step.
        var dieTransition = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("HITFEEDBACK", "DEADAIRBORNE", () => IsDead),
            new FSMTransitionMetadata("IDLE", "DEADAIRBORNE", () => IsDead),

            new FSMTransitionMetadata("DEADAIRBORNE", "DEADFALL", () => TopdownRigidbody.IsGrounded),
            new FSMTransitionMetadata("DEADFALL", "DEADAIRBORNE", () => !TopdownRigidbody.IsGrounded),

            new FSMTransitionMetadata("DEADFALL", "IDLE", () => !IsDead),
            
            // not dead

            new FSMTransitionMetadata("IDLE", "HITFEEDBACK", () => hitStuck),
            new FSMTransitionMetadata("HITFEEDBACK", "AIRBORNE", () => currentHitStuckLevel > 1 && !TopdownRigidbody.IsGrounded),
            new FSMTransitionMetadata("HITFEEDBACK", "FALL", () => currentHitStuckLevel > 1 && TopdownRigidbody.IsGrounded),
            new FSMTransitionMetadata("HITFEEDBACK", "IDLE", () => !hitStuck, true),

            new FSMTransitionMetadata("AIRBORNE", "FALL", () => TopdownRigidbody.IsGrounded),
            new FSMTransitionMetadata("FALL", "AIRBORNE", () => !TopdownRigidbody.IsGrounded),

            new FSMTransitionMetadata("AIRBORNE", "IDLE", () => !hitStuck),
            new FSMTransitionMetadata("FALL", "IDLE", () => !hitStuck),
            
            // attack
            new FSMTransitionMetadata("IDLE", "ATTACK_READY", () => TopdownActor.animator.CurrentStateName == "ATTACK_READY"),
            new FSMTransitionMetadata("ATTACK_READY", "ATTACK_START", () => true, true),
            new FSMTransitionMetadata("ATTACK_START", "ATTACK_CYCLE", () => true, true),
            new FSMTransitionMetadata("ATTACK_CYCLE", "ATTACK_END", () => curLaser == null || curLaser.DestroyModule.IsDestroyed),
            new FSMTransitionMetadata("ATTACK_END", "IDLE", () => true, true),
        };


        unlitAnimator.SetTransition(dieTransition);

        // The ANY to IDLE rule resets the effect layer whenever the main animator returns to IDLE,
        // including from states this list never enters.
        var attackFxTransitions = new List<FSMTransitionMetadata>()
        {          
            // attack
            new FSMTransitionMetadata("IDLE", "ATTACK_READY", () => TopdownActor.animator.CurrentStateName == "ATTACK_READY"),
            
            new FSMTransitionMetadata("ATTACK_READY", "ATTACK_START", () => true, true),
            new FSMTransitionMetadata("ATTACK_START", "ATTACK_CYCLE", () => true, true),
            new FSMTransitionMetadata("ATTACK_CYCLE", "ATTACK_END", () => curLaser == null || curLaser.DestroyModule.IsDestroyed),
            new FSMTransitionMetadata("ANY", "IDLE", () => TopdownActor.animator.CurrentStateName == "IDLE"),

        };
        
        attackFxAnimator.SetTransition(attackFxTransitions);
    }

    [ClientRpc]
    void RpcSetAttackAnimationTrigger()
    {
        attackAnimationTrigger.SetValue(true);
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
        // Clearing the fields after despawning stops a later cancel or a new warning from touching
        // the same objects again.
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
        }

        if (curLaser != null)
        {
            curLaser.DestroySelf(true);
            curLaser = null;
        }

        // This only acts while IsAttacking is set, so a cancel outside an attack leaves movement
        // and steering as they are.
        EndAttackAnimation();

        laserSoundEvent.Stop();
    }

    // call by server

    public void Attack()
    {
        // The IsAttacking guard turns repeated calls into no-ops until EndAttackAnimation clears
        // it.
        if (!IsAttacking)
        {
            IsAttacking = true;
            CanMove = false;
            
            RpcSetSteeringSpeed(0f);
    
            RpcCreateAttackWarning();
    
            RpcSetAttackAnimationTrigger();
        }
    }

    [ClientRpc]
    void RpcSetSteeringSpeed(float value)
    {
        steeringSpeed = value;
    }
    
    [ClientRpc]
    void RpcCreateAttackWarning()
    {
        // Any earlier warning is despawned first, so only one line is shown.
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
        }

        // ray cast a wall to get distance
        var warningDir = CurrentLookingPosition - GetFirePos();
        var warningDist = 0f;
        // The length comes from the prefab's laser module. A raycast against tiles, up to
        // maxLaserDistance, gives the distance from the unit's transform, not the fire point, to
        // the hit. With no hit or with ignoreRayCast set, the maximum is used, and a module that
        // is not a laser leaves 0.
        if (laserPrefab.MoveModule as BulletMoveModule_Laser is { } laserModule)
        {
            if (!laserModule.ignoreRayCast)
            {
                var result = Physics2D.Raycast(GetFirePos(), warningDir.normalized, laserModule.maxLaserDistance, CombatManager.TileLayerMask);
                if (result)
                {
                    warningDist = (result.point - (Vector2)transform.position).magnitude;
                }
                else
                {
                    warningDist = laserModule.maxLaserDistance;
                }             
            }
            else
            {
                warningDist = laserModule.maxLaserDistance;
            }
            
        }
        // For example, a maximum of 150 is cut to 99, and the lower bound stops a negative length.
        warningDist = Mathf.Clamp(warningDist, 0f, 99f);
        warningInstance = AOEWarningFactory.CreateAoe_RangeAttackLine(GetFirePos(), GetFirePos() + warningDir.normalized * warningDist, AOEWarningFactory.HostileWarningColor, 1.4f);
    }

    public void EndAttackAnimation()
    {
        if (IsAttacking) {
            IsAttacking = false;
            CanMove = true;

            // Only the server sends the RPC that restores full steering, but every caller gets
            // movement back.
            if(isServer)
                RpcSetSteeringSpeed(1f);
        }
    }

    public void EndCycleAnimation()
    {
        // Steering is zeroed again while the attack is still running, on the server only.
        if (IsAttacking && isServer)
            RpcSetSteeringSpeed(0f);
    }

    public void Fire()
    {
        // Only the server spawns the laser and keeps it in curLaser. It starts aimed at
        // CurrentLookingPosition, and Update then turns it toward AimedPosition.
        if (isServer)
            curLaser = Bullet.Pool.Spawn(laserPrefab.gameObject, GetFirePos(),
         false, EDamageFromType.DirectAttack,
         "BasicAttack",
         RequestStandardDamage(), 25, 4.5f, this
            , GetHostileFactionLayers(EDamageFromType.DirectAttack),
         0f,
         GetFirePos(), CurrentLookingPosition, null, null, 0f, EDamageElementalType.Physical, true);
    }

    public void PlayFireSound()
    {
        // These wrappers only send the RPC from the server. Called elsewhere, they do nothing.
        if (isServer)
            RpcPlayFireSound();
    }

    [ClientRpc]
    public void RpcPlayFireSound()
    {
        laserSoundEvent.Play();
    }

    public void StopFireSound()
    {
        if (isServer)
            RpcStopFireSound();
    }
    
    [ClientRpc]
    public void RpcStopFireSound()
    {
        laserSoundEvent.Stop();
    }



    public Vector2 GetFirePos()
    {
        // The Vector3 position is cast to Vector2, which drops z.
        return firePoint.position;
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        // Both overlay animators are hidden on death, so their attack or hit frames do not stay on
        // screen.
        unlitAnimator.gameObject.SetActive(false);
        attackFxAnimator.gameObject.SetActive(false);
    }
}
