/*
 * Drives a ghost enemy's two-stage attack, replicated with Mirror: it throws a chair along its
 * facing direction, then charges through walls to wherever the chair currently is. Attack fixes
 * the target point and shows a range warning. Fire spawns the chair toward that target, and
 * StartCharge spawns a melee hitbox and turns on ghost movement. Update then moves the server copy
 * toward the synced chair position until it is close. EndAttackAnimation tears all of this down,
 * and a cancel RPC reaches it after clearing the warnings; two animators (lit and unlit) get
 * separate FSM transition tables.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_LibraryGhost_Melee : UnitAvatar
{
    /// <summary>
    /// Fragments are reparented and activated on death; when the chair is away from the body they
    /// burst from the chair's position instead.
    /// </summary>
    [Header("Library Ghost Melee")]
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();
	
    [Header("Chair")]
    public GameObject chairPrefab;
    /// <summary>
    /// Upper bound for the throw; Attack shortens it when a tile or pit collider is hit first.
    /// </summary>
    public float chirShotMaxDistance = 7;
    public float chairThrowSpeed = 10f;
    /// <summary>
    /// Server-only handle to the thrown chair, cleared in EndAttackAnimation; while set, Update
    /// mirrors its position into chairPos.
    /// </summary>
    private LibraryGhostChair curChair;

    /// <summary>
    /// True from Fire until EndAttackAnimation, and paired with the 100 stagger resist added in
    /// Fire so the resist is removed exactly once.
    /// </summary>
    [SyncVar] public bool isThrow = false;

    /// <summary>
    /// Server code writes through this property rather than the field so that Mirror replicates the
    /// change.
    /// </summary>
    public bool NetworkisThrow
    {
        get => isThrow;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isThrow, 70368744177664uL, null);
    }

    /// <summary>
    /// World point chosen in Attack; Fire throws the chair at it and StartCharge passes it to the
    /// hitbox.
    /// </summary>
    [SyncVar] public Vector2 chairTargetPos = Vector2.zero;

    public Vector2 NetworkchairTargetPos
    {
        get => chairTargetPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chairTargetPos, 140737488355328uL, null);
    }

    /// <summary>
    /// Live position the charge homes in on and where death fragments appear; equals the ghost's
    /// own position when no chair exists.
    /// </summary>
    [SyncVar] public Vector2 chairPos = Vector2.zero;

    public Vector2 NetworkchairPos
    {
        get => chairPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chairPos, 281474976710656uL, null);
    }

    [Header("Charge")]
    public MeleeCollision collisionPrefab;
    /// <summary>
    /// Hitbox spawned by StartCharge and despawned by EndAttackAnimation.
    /// </summary>
    private MeleeCollision curCollision;

    /// <summary>
    /// Replicated so clients also spawn silhouette trails and the unlit FSM can leave ATTACKCHARGE
    /// when it turns false.
    /// </summary>
    [SyncVar] public bool isCharging = false;

    public bool NetworkisCharging
    {
        get => isCharging;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isCharging, 562949953421312uL, null);
    }

    public float chargingSpeed = 5f;
    /// <summary>
    /// Fires every 0.05 s of charging, giving about 20 silhouettes per second.
    /// </summary>
    public Timer silhouetteFxTimer = new Timer(0.05f);

    /// <summary>
    /// Set on clients by RpcSetAttackAnimationTrigger and read only by the main animator's IDLE to
    /// ATTACK transition.
    /// </summary>
    private Trigger attackAnimationTrigger = new Trigger();
    private Trigger hitFeedbackUnlitAnimationTrigger = new Trigger();
    /// <summary>
    /// Guards Attack against re-entry; EndAttackAnimation resets it and undoes the attack's side
    /// effects only when it was true.
    /// </summary>
    public bool IsAttacking { get; private set; }
    
    /// <summary>
    /// Client-side warning handles; each RPC despawns the previous instance before making a new
    /// one, so at most one of each exists.
    /// </summary>
    private UI_AOEWarning_MeleeAttackLine warningInstance;
    private UI_AOEWarning_RangeAttackLine warningInstance_Range;
    
    public Animator2D_Basic unlitAnimator;

    //Unity Callback
    protected override void Update()
    {
        // On the server, chairPos is refreshed every frame before the charge step reads it, so the
        // charge chases the chair as it flies.
        base.Update();

        if(isServer)
        {
            if(curChair)
            {
                NetworkchairPos = curChair.transform.position;
				
            }else{
			NetworkchairPos = transform.position;
			
			}
        }
		

        // Silhouettes spawn on every peer, but only the server moves the body; clients get the
        // movement through replication.
        if(isCharging)
        {
            if (silhouetteFxTimer.Update(Time.deltaTime))
            {
                SilhouetteFx.Pool.Spawn(transform.position)
                    .SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, transform.localScale, 0.3f);
            }

            if (isServer)
            {
                Vector2 dir = chairPos - (Vector2) transform.position;
                // Arriving within 0.5 units of the chair ends the attack. If Fire spawned no
                // chair, chairPos is the ghost's own position, so the distance is 0 and the charge
                // ends on its first server frame.
                if(dir.magnitude <= 0.5f)
                {
                    EndAttackAnimation();
                    return;
                }
                TopdownRigidbody.RequestMove(chargingSpeed * Time.deltaTime * dir.normalized);
            }

        }
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        // Extends the main animator's base table with movement and the attack sequence: a trigger
        // enters ATTACK, ATTACK always leads on to ATTACKCHARGE, and the chain returns to IDLE
        // once isCharging is false.
        List<FSMTransitionMetadata> meta = base.SetAnimationTransition();
        //돌진 패턴이 취소되어 idle 상태로 진입함.
        meta.Add(
        new FSMTransitionMetadata(
            "IDLE",
            "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput),
            false));

        meta.Add(
            new FSMTransitionMetadata(
            "MOVE",
            "IDLE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput == false),
            false));

        meta.Add(
            new FSMTransitionMetadata(
        "IDLE",
        "ATTACK",
        new FSMTransitionCriteria(() => attackAnimationTrigger.IsTriggered()),
        false));

        meta.Add(
        new FSMTransitionMetadata("ATTACK", "ATTACKCHARGE",new FSMTransitionCriteria(() => true), true));

        meta.Add(
        new FSMTransitionMetadata(
     "ATTACKCHARGE",
     "IDLE",
     new FSMTransitionCriteria(() => isCharging == false),
     false));
        return meta;
    }

    protected override void Start()
    {
        // The unlit animator gets its own complete table, including death and hit-reaction states.
        // Its IDLE to ATTACK transition watches the main animator's current state name instead of
        // the trigger, so the unlit layer follows the lit one.
        base.Start();
        List<FSMTransitionMetadata> meta = new()
        {
            new FSMTransitionMetadata(
                "HITFEEDBACK",
                "DEADAIRBORNE",
                new FSMTransitionCriteria(() => IsDead), false),  //pass10절단의 경우, hitfeedback에 진입이 "boom"하고 거의 즉시 일어남.
                                                                  //이펙트가 끝나면 체력이 충분히 존재하여 hitFeedback 상태에서 탈출
                                                                  //하는 문제가 있었음. 이를 해결하기 위해 airborne을 끼워넣어 pass10 절단을 조건문에 넣어봄.
            
            new FSMTransitionMetadata(
                "IDLE",
                "DEADAIRBORNE",
                new FSMTransitionCriteria(() => IsDead), false),  //pass10절단의 경우, hitfeedback에 진입이 "boom"하고 거의 즉시 일어남.
                                                                  //이펙트가 끝나면 체력이 충분히 존재하여 hitFeedback 상태에서 탈출
                                                                  //하는 문제가 있었음. 이를 해결하기 위해 airborne을 끼워넣어 pass10 절단을 조건문에 넣어봄.
            
            new FSMTransitionMetadata(
                "DEADAIRBORNE",
                "DEADFALL",
                new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded), false), 

            new FSMTransitionMetadata(
                "DEADFALL",
                "DEADAIRBORNE",
                new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded == false), false),

            new FSMTransitionMetadata(
                "DEADFALL",
                "IDLE",
                new FSMTransitionCriteria(() => IsDead == false), false),

            new FSMTransitionMetadata(
                "IDLE",
                "HITFEEDBACK",
                new FSMTransitionCriteria(() => hitStuck), false),

            new FSMTransitionMetadata(
                "HITFEEDBACK",
                "AIRBORNE",
                new FSMTransitionCriteria(() => currentHitStuckLevel > 1  && TopdownRigidbody.IsGrounded == false), false),

            new FSMTransitionMetadata(
                "HITFEEDBACK",
                "FALL",
                new FSMTransitionCriteria(() => currentHitStuckLevel > 1 && TopdownRigidbody.IsGrounded), false),

            new FSMTransitionMetadata(
                "HITFEEDBACK",
                "IDLE",
                new FSMTransitionCriteria(() => hitStuck == false), true),

            new FSMTransitionMetadata(
                "AIRBORNE",
                "FALL",
                new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded), false),

            new FSMTransitionMetadata(
                "FALL",
                "AIRBORNE",
                new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded == false), false),

 	        new FSMTransitionMetadata(
                "AIRBORNE",
                "IDLE",
                new FSMTransitionCriteria(() => hitStuck == false), false),
			new FSMTransitionMetadata(
                "FALL",
                "IDLE",
                new FSMTransitionCriteria(() => hitStuck == false), false),
				
			new FSMTransitionMetadata(
                "IDLE",
                "MOVE",
                new FSMTransitionCriteria(() => IsAvailableMoveByInput), false),

            new FSMTransitionMetadata(
                "MOVE",
                "IDLE",
                new FSMTransitionCriteria(() => IsAvailableMoveByInput == false), false),

            new FSMTransitionMetadata(
                "IDLE",
                "ATTACK",
                new FSMTransitionCriteria(() => TopdownActor.animator.CurrentStateName == "ATTACK"), false),

            new FSMTransitionMetadata(
            "ATTACK",
            "ATTACKCHARGE",
            new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata(
            "ATTACKCHARGE",
            "IDLE",
            new FSMTransitionCriteria(() => isCharging == false), false),
        };
        unlitAnimator.SetTransition(meta);
    }

    [ClientRpc]
    private void RpcSetAttackAnimationTrigger()
    {
        attackAnimationTrigger.SetValue(true);
    }

    protected override void OnRpcCancelCurrentAction()
    {
        // Warnings are local to each client and are cleared here; EndAttackAnimation does nothing
        // except on the server.
        base.OnRpcCancelCurrentAction();
        
        if(warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null; 
        }

        if(warningInstance_Range != null)
        {
            warningInstance_Range.Despawn();
            warningInstance_Range = null; 
        }
        
        EndAttackAnimation();
    }

    public void Attack()
    {
        // Steering is set to 0 on clients, which locks the facing, so the direction that picks the
        // target matches the one the warning RPC draws from.
        if(IsAttacking == false)
        {
            IsAttacking = true;
            RpcSetSteeringSpeed(0f);
            RpcSetAttackAnimationTrigger();
            
            //의자를 던지는 패턴.
            float range = chirShotMaxDistance;                                                                                              //전방으로 최대 7유닛, 벽을 통과하지 못함.

            Vector2 lookingDir = CurrentLookingPosition - (Vector2) transform.position;
            // Walls and pits clip the throw. Example: with a 7-unit maximum and a wall 4 units
            // ahead, range becomes 4 and the target sits 3.9 units out, 0.1 short of the hit point
            // so the chair lands clear of the wall.
            RaycastHit2D hit = Physics2D.Raycast(transform.position, lookingDir.normalized, range, CombatManager.TileLayerMask | CombatManager.PitLayerMask);
            if(hit)
            {
                range = (hit.point - (Vector2) transform.position).magnitude;
            }
            
            NetworkchairTargetPos = (Vector2) transform.position + lookingDir.normalized * (range - 0.1f);
            // The 0.4 s range warning is drawn with the clipped length, not the maximum.
            RpcCreateRangeAttackWarning(range, 0.4f);
        }
    }

    [ClientRpc]
    private void RpcSetSteeringSpeed(float value)
    {
        // Runs on every client; 0 freezes turning during the attack and EndAttackAnimation
        // restores it to 1.
        steeringSpeed = value;
    }

    [ClientRpc]
    private void RpcCreateAttackWarning(float length, float time)
    {
        // The old warning is despawned even when the new one turns out to be hidden, so a stale
        // line never stays on screen.
        if(warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null; 
        }

        Vector2 lookingDir = CurrentLookingPosition - (Vector2) transform.position;
        if(CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this) == false) return;

        float angle = BratavexUtility.GetAngleFromVector(lookingDir);
        // The width comes from the charge hitbox prefab's size at the current angle, so the line
        // shows what StartCharge will actually hit.
        Vector2 size = new Vector2((collisionPrefab.GetSize(angle)).x, length);
        
        warningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, size, angle, time, 0.5f, AOEWarningFactory.HostileWarningColor);
    }

    [ClientRpc]
    private void RpcCreateRangeAttackWarning(float length, float time)
    {
        if(warningInstance_Range != null)
        {
            warningInstance_Range.Despawn();
            warningInstance_Range = null; 
        }

        Vector2 lookingDir = CurrentLookingPosition - (Vector2) transform.position;
        if(CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this) == false) return;

        warningInstance_Range = AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + (Vector3)lookingDir.normalized * length, AOEWarningFactory.HostileWarningColor, time);
    }

    public void EndAttackAnimation()
    {
        // Teardown happens on the server; clients see its effects through the synced flags and the
        // steering RPC.
        if (isServer == false) return;

        if (curChair != null)
        {
            curChair.Destroy();
            curChair = null;
        }

        if(curCollision) 
        {
            curCollision.Despawn();
            curCollision = null;
        }

        if (IsAttacking == true)
        {
            IsAttacking = false;
            if(isThrow)
            {
                NetworkisThrow = false;
                RemoveStaggerResist(100);
            }

            if (isCharging == true)
            {
                NetworkisCharging = false;
                Stop();
                // A dead ghost keeps its ghost hidden type instead of returning to None.
                if(IsDead == false)
                {
                    TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.None;
                }
            }

            RpcSetSteeringSpeed(1);
        }
    }

    public void Fire()
    {
        if(isServer == false) return;

        // Stagger resist of 100 is held while the chair is out and removed in EndAttackAnimation
        // through the isThrow check.
        NetworkisThrow = true;
        AddStaggerResist(100);
        Vector2 dir = chairTargetPos - (Vector2) transform.position;

       
       

		// The chair starts 0.2 units toward the target unless the target is within 0.3 units; then
		// it starts at the ghost itself, which avoids normalizing a near-zero vector.
		GameObject chairObject = Instantiate(chairPrefab, ( dir.magnitude > 0.3f ? ((Vector2) transform.position + dir.normalized * 0.2f ) : ((Vector2) transform.position) ),
            Quaternion.identity, transform.parent);
        if(chairObject)
        {
            NetworkServer.Spawn(chairObject);
            curChair = chairObject.GetComponent<LibraryGhostChair>();
            // The chair receives its destination, its height, its speed and this ghost as owner.
            curChair.SetMove(chairTargetPos, TopdownActor.CenterYPos,chairThrowSpeed, this);
		
        }

        float length = (chairTargetPos - (Vector2)transform.position).magnitude;
        // The 0.45 s melee-line warning previews the charge path from the ghost to the chair
        // target.
        RpcCreateAttackWarning(length, 0.45f);
    }

    public void StartCharge()
    {
        if(isServer == false) return;

        NetworkisCharging = true;

        // The ghost hidden type lets the charge pass what normally blocks the body;
        // EndAttackAnimation reverts it.
        TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.Ghost;

        // The hitbox gets the standard damage of this unit, runs from the current position to
        // chairTargetPos and only targets hostile factions; chairTargetPos must already be set by
        // Attack.
        curCollision = MeleeCollision.Pool.Spawn(collisionPrefab.gameObject, transform.position,false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 1, this, 
            GetHostileFactionLayers( EDamageFromType.DirectAttack),0f,(Vector2) transform.position, chairTargetPos);
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        unlitAnimator.gameObject.SetActive(false);

        if(breakFxFragments.Count > 0)
        {
            // chairPos is the last replicated value, so on clients it reflects where the chair was
            // at death.
            Vector2 chairDest = chairPos - (Vector2) transform.position;
            foreach (var VARIABLE in breakFxFragments)
            {   
                if(chairDest.magnitude >= 0.2f)
                {
                    VARIABLE.transform.position = chairPos;
                    VARIABLE.velocityMultiplier = 0.2f;
                }
                VARIABLE.transform.SetParent(transform.parent);
                VARIABLE.gameObject.SetActive(true);
            }

        }
    }
}
