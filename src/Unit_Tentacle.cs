/*
 * Runs a tentacle enemy that does melee and flame attacks, driven by server calls and animation
 * events. MeleeAttack and RangeAttack clear canAttack and send RPCs. On clients those RPCs set FSM
 * triggers and show area warnings. Events then create the hit, the flames or the emerge burst, and
 * EndAttackAnimation restores the unit and cleans up warnings and collisions. isReady keeps the
 * FSM in OUT until Ready is called and is also required by CanAttack, while two extra sprite
 * animators copy the main animator's state.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_Tentacle : UnitAvatar
{
    [Header("Tentacle")] 
    public Animator2D_SpriteRenderer groundAnimator;
    public Animator2D_SpriteRenderer fxAnimator;
    
    [Header("Range Attack")]
    public FanaticFlameCreator flameCreatorPrefab;
    private UI_AOEWarning_RangeAttackLine curRangeAttackWarningObject;
    public float firstBulletDestroyTime = 1f;
    public float rangeAttackWarningTime = 1f;
    
    /// <summary>
    /// CLIENT
    /// </summary>
    Trigger rangeAttackTrigger = new Trigger();
    
    [Header("Melee Attack")] 
    public MeleeCollision meleeCollisionPrefab;
    public GameObject meleeFxPrefab;
    public float meleeAttackWarningTime = 1f;
    private MeleeCollision currentCollision;

    /// <summary>
    /// CLIENT
    /// </summary>
    Trigger meleeAttackTrigger = new Trigger();
    /// <summary>
    /// Set false when an attack starts and restored only in EndAttackAnimation, so attacks cannot
    /// overlap.
    /// </summary>
    private bool canAttack = true;
    public bool CanAttack => isReady && canAttack;

    private UI_AOEWarning_MeleeAttackLine_Windmill curMeleeAttackWarningObject;
    
    /// <summary>
    /// CLIENT
    /// </summary>
    private bool isReady;

    /// <summary>
    /// Until Ready sets isReady, IDLE loops back into OUT. Once dead, any state goes to IN unless
    /// the animator is already there.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "OUT", new FSMTransitionCriteria(() => !isReady)),
            new FSMTransitionMetadata("OUT", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "MELEEATTACK", new FSMTransitionCriteria(() => meleeAttackTrigger.IsTriggered())),
            new FSMTransitionMetadata("MELEEATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "RANGEATTACK", new FSMTransitionCriteria(() => rangeAttackTrigger.IsTriggered())),
            new FSMTransitionMetadata("RANGEATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),
            
            new FSMTransitionMetadata("ANY", "IN",
                new FSMTransitionCriteria(() => IsDead && TopdownActor.animator.CurrentStateName != "IN"))
        };
    }

    /// <summary>
    /// The ground and fx animators follow the main animator's current state name instead of reading
    /// the attack triggers, so they change state in step with it.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        
        var animSets = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "OUT", new FSMTransitionCriteria(() => !isReady)),
            new FSMTransitionMetadata("OUT", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "MELEEATTACK", new FSMTransitionCriteria(() => TopdownActor.animator.CurrentStateName == "MELEEATTACK")),
            new FSMTransitionMetadata("MELEEATTACK", "IDLE",
                new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "RANGEATTACK", new FSMTransitionCriteria(() => TopdownActor.animator.CurrentStateName == "RANGEATTACK")),
            new FSMTransitionMetadata("RANGEATTACK", "IDLE",
                new FSMTransitionCriteria(() => true), true),
            
            new FSMTransitionMetadata("ANY", "IN",
                new FSMTransitionCriteria(() => IsDead && TopdownActor.animator.CurrentStateName != "IN"))
        };
        
        fxAnimator.SetTransition(animSets);
        groundAnimator.SetTransition(animSets);
    }

    /// <summary>
    /// Drops references to warnings that despawned on their own, so later code does not despawn
    /// them a second time.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        
        if (curMeleeAttackWarningObject && !curMeleeAttackWarningObject.IsSpawned)
        {
            curMeleeAttackWarningObject = null;
        }
        
        if (curRangeAttackWarningObject && !curRangeAttackWarningObject.IsSpawned)
        {
            curRangeAttackWarningObject = null;
        }
    }

    /// <summary>
    /// Clears both triggers so neither attack fires afterward, then runs the same cleanup as a
    /// finished attack.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        
        rangeAttackTrigger.SetValue(false);
        meleeAttackTrigger.SetValue(false);
        
        EndAttackAnimation();
    }


    public void MeleeAttack()
    {
        canAttack = false;
        RpcStartMeleeAttack();
    }
    

    /// <summary>
    /// Any earlier warning is replaced. A new one is shown only when there is no CombatManager or
    /// when it allows warnings for this unit, and it is sized from the melee collision prefab.
    /// </summary>
    [ClientRpc]
    public void RpcStartMeleeAttack()
    {
        meleeAttackTrigger.SetValue(true);

        if (curMeleeAttackWarningObject)
        {
            curMeleeAttackWarningObject.Despawn();
            curMeleeAttackWarningObject = null;
        }
        
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 size = meleeCollisionPrefab.GetSize();
            curMeleeAttackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(transform.position, size, 0f, meleeAttackWarningTime, .5f, AOEWarningFactory.HostileWarningColor);
        }
    }


    public void RangeAttack()
    {
        canAttack = false;
        RpcStartRangeAttack();
    }

    /// <summary>
    /// The warning runs toward the looking position, capped at 7 units or at the distance plus 1 if
    /// that is shorter, and then cut at the first tile hit. For example, a target 3 units away
    /// gives 4, and a wall at 2.5 shortens it to 2.5.
    /// </summary>
    [ClientRpc]
    public void RpcStartRangeAttack()
    {
        rangeAttackTrigger.SetValue(true);

        if (curRangeAttackWarningObject)
        {
            curRangeAttackWarningObject.Despawn();
            curRangeAttackWarningObject = null;
        }

        // 화염을 쏘기에 앞서 이동방향 결정.
        Vector2 dir = CurrentLookingPosition - (Vector2) transform.position;

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            float maxDistance = 7f;

            if (dir.magnitude + 1f < maxDistance)
            {
                maxDistance = dir.magnitude + 1f;
            }
            
            RaycastHit2D hit = Physics2D.Raycast(transform.position, dir.normalized, maxDistance, CombatManager.TileLayerMask);

            if (hit)
            {
                maxDistance = hit.distance;
            }
        
            curRangeAttackWarningObject = AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + (Vector3) dir.normalized * maxDistance, AOEWarningFactory.HostileWarningColor, rangeAttackWarningTime);
        }
    }
    
    /// <summary>
    /// steeringSpeed stays at 0 until EndAttackAnimation sets it back to 1.
    /// </summary>
    public void BeginAttackAnimation()
    {
        steeringSpeed = 0f;
    }
    
    /// <summary>
    /// Restores the unit and removes any leftover warnings and any live melee collision, whether
    /// the attack finished or was cancelled.
    /// </summary>
    public void EndAttackAnimation()
    {
        steeringSpeed = 1f;
        canAttack = true;

        if (curRangeAttackWarningObject)
        {
            curRangeAttackWarningObject.Despawn();
            curRangeAttackWarningObject = null;
        }

        if (curMeleeAttackWarningObject)
        {
            curMeleeAttackWarningObject.Despawn();
            curMeleeAttackWarningObject = null;
        }

        if (currentCollision)
        {
            currentCollision.DestroySelf();
            currentCollision = null;
        }
    }

    /// <summary>
    /// SERVER
    /// </summary>
    public void CreateAttack()
    {
        if (!isServer)
        {
            return;
        }

        // With a zero offset the hit, the shake and the collision motion all sit at the unit's own
        // position.
        Vector3 attackPos = transform.position + new Vector3(0f, 0f, 0f);
        // Because of the isServer guard above, the shake and the effect run only on the server
        // instance.
        GameCamera.Instance.targetTracker.CreateCameraShaking(attackPos, EShakeCameraType.Impact, Vector2.up * 0.1875f);
        SpriteFx.Pool.Spawn(meleeFxPrefab, transform.position + Vector3.down * 0.0001f);

        if (!isServer)
        {
            return;
        }

        // Kept in currentCollision so that EndAttackAnimation can destroy it when the attack ends
        // or is cancelled.
        currentCollision = MeleeCollision.Pool.Spawn(meleeCollisionPrefab.gameObject, attackPos, false,
            EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(),
            25, 5f, this, GetHostileFactionLayers(), motionDataBegin: attackPos,
            motionDataEnd: attackPos);
    }

    /// <summary>
    /// Fires a single flame creator toward the looking position, and its direction and owner are
    /// set after it is spawned.
    /// </summary>
    public void CreateRangeAttack()
    {
        if (!isServer)
        {
            return;
        }

        Vector2 dir = CurrentLookingPosition - (Vector2) transform.position;

        FanaticFlameCreator createdFlameCreator = Instantiate(flameCreatorPrefab, transform.position,
            Quaternion.identity, transform.parent);

        NetworkServer.Spawn(createdFlameCreator.gameObject);

        createdFlameCreator.moveDir = dir.normalized;
        createdFlameCreator.owner = this;
    }

    /// <summary>
    /// Also ends the IDLE-to-OUT loop and, together with canAttack, enables CanAttack.
    /// </summary>
    public void Ready()
    {
        isReady = true;
    }

    /// <summary>
    /// Spawns four flame creators on the diagonals with a shortened lifetime. i=0 gives 45 and -45
    /// degrees and i=1 gives 135 and -135 degrees.
    /// </summary>
    public void CreateOutBullet()
    {
        if (!isServer)
        {
            return;
        }

        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                int multiplier = j == 0 ? 1 : -1;

                FanaticFlameCreator createdFlameCreator = Instantiate(flameCreatorPrefab, transform.position,
                    Quaternion.identity, transform.parent);
                
                NetworkServer.Spawn(createdFlameCreator.gameObject);

                createdFlameCreator.lifeTimer.time = firstBulletDestroyTime;
                createdFlameCreator.moveDir =
                    BratavexUtility.GetVector3FromAngle((45f + (90f * i)) * multiplier);
                createdFlameCreator.owner = this;
            }
        }
    }
}
