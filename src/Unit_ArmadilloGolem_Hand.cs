/*
 * Drives one networked boss hand that follows a target, lifts and slams down, and fires lasers and
 * shockwaves on behalf of a parent unit. Server-side public methods check the current hand state
 * and send the next one to clients through RpcChangeHandState. Update runs the per-state height
 * and movement on the server, and every peer then copies the synced height into the rendering
 * metadata. A stomp runs StompUp, StompWait, StompDown, then back to Idle. A laser runs
 * LaserReady, LaserFire, Idle, and the animator transition table built in Start follows the same
 * state.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public class Unit_ArmadilloGolem_Hand : UnitAvatar
{
    public enum EHandSide
    {
        Left,
        Right,
    }
    
    public enum EHandState
    {
        Idle,
        
        StompUp,
        StompWait,
        StompDown,
        
        LaserReady,
        LaserFire,
        
        ShockwaveSmashUp,
        ShockwaveSmashWait,
        ShockwaveSmashDown,
    }

    /// <summary>
    /// When set, FireShockwave swaps in the hard bullet prefab for every even-indexed shockwave.
    /// </summary>
    public bool hardPatternActivated;
    
    private const string HitFxId = "CommonHitFx";

    /// <summary>
    /// Resolved from its layer name in Awake; Update switches the hand onto this layer only while
    /// it is idle and not moving.
    /// </summary>
    public int BlockableLayer { get; private set; }
    /// <summary>
    /// Takes the damage this hand receives and supplies the damage values and hostile layers for
    /// every hit it spawns. The attack methods use it without a null check, so it must be assigned
    /// before any stomp, shockwave or laser.
    /// </summary>
    public UnitAvatar parent;
    public GameObject stampFxPrefab;

    public EHandSide handSide;
    /// <summary>
    /// Changed by every state method in this class through RpcChangeHandState; the guards in those
    /// methods and the per-state branches in Update read it.
    /// </summary>
    private EHandState handState = EHandState.Idle;

    /// <summary>
    /// Downward velocity that grows by 12.5 per second while a laser state is active; after one
    /// second it is -12.5.
    /// </summary>
    [Header("Idle Gravity")]
    private float gravityVelocity = 0f;
    
    [Header("Blocking Tile Area")]
    public BoxCollider2D tileArea;

    [Header("Stomp")]
    public MeleeCollision stompCollisionPrefab;
    public float stompTargetHeight = 6f;
    /// <summary>
    /// Scales how fast the hand rises: the rate is the remaining height times this value, with a
    /// floor of 7 per second.
    /// </summary>
    public float stompUpSpeed = 2f;
    public float stompDownSpeed = 40f;

    /// <summary>
    /// Dust sprites ordered by direction around a full circle; StompDown picks the entry whose slot
    /// matches each puff's angle.
    /// </summary>
    public GameObject[] stompDustFxPrefabsByDirection = Array.Empty<GameObject>();

    public float stompWarningTime = 0.5f;
    public Transform stompTarget;
    private Vector3 stompBeginPosition;
    private float stompStartHeight;
    /// <summary>
    /// Set on each client by RpcCreateWarning and kept 0.75 above the hand every frame until the
    /// warning despawns.
    /// </summary>
    private UI_AOEWarning_MeleeAttackLine_Windmill attackWarningObject;

    [Header("Laser")]
    public Vector3 laserFireOffset = new (0f, 0.625f);
    public GameObject laserPrefab;

    /// <summary>
    /// Server-side handle to the active laser, moved with the hand in LateUpdate and despawned by
    /// Cancel or EndLaserAnimation.
    /// </summary>
    private Bullet currentLaser;

    [Header("Shockwave Smash")]
    public GameObject shockwaveBulletPrefab;
    public GameObject hardShockwaveBulletPrefab;

    [Header("Move")]
    public float nearMoveSpeed = 5f;
    /// <summary>
    /// Used when the hand is farther than maximumMoveDistance from its goal; nearMoveSpeed applies
    /// inside that range. downSpeed and upSpeed are the deceleration and acceleration toward the
    /// chosen speed.
    /// </summary>
    public float MaximumMoveSpeed = 12f;
    public float downSpeed = 35f;
    public float upSpeed = 15f;
    public float maximumMoveDistance = 1.25f;
    
    private bool isMoving;
    private float moveMultiplier = 1f;
    private float movementSpeed;
    private Vector3 moveTargetPosition = Vector3.zero;

    /// <summary>
    /// Height of the hand above its ground position. The server writes it only through
    /// NetworkhandYPos so the change is synced, and clients copy it into rendering in Update.
    /// </summary>
    [SyncVar]
    public float handYPos;

    public float NetworkhandYPos
    {
        get => handYPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref handYPos, 70368744177664uL, null);
    }
    
    private TopdownActorRenderingMetadata topdownActor;

    /// <summary>
    /// One-shot callback from StompDown, run when the slam reaches the ground and then cleared.
    /// </summary>
    private Action onStampDown;
    /// <summary>
    /// When true, the next landing spawns no hit and resets the flag.
    /// </summary>
    private bool isSafetyStampDown;

    protected override void Awake()
    {
        base.Awake();
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
        BlockableLayer = LayerMask.NameToLayer("Blockable");
        
        // Seeds the move goal with the current position so the hand has a valid target before
        // SetMove is first called.
        moveTargetPosition = transform.position;
    }

    protected override void Start()
    {
        base.Start();

        // IDLE, LASERREADY and LASERFIRE follow handState. LASERFIRE moves on to its loop
        // unconditionally, either fire state goes to LASEREND once the state is Idle again, and
        // LASEREND returns to IDLE unconditionally.
        var transitions = new List<FSMTransitionMetadata>()
        {
            new ("IDLE", "LASERREADY", new FSMTransitionCriteria(() => handState == EHandState.LaserReady), false),
            new ("LASERREADY", "LASERFIRE", new FSMTransitionCriteria(() => handState == EHandState.LaserFire), false),
            new ("LASERFIRE", "LASERFIRE_LOOP", new FSMTransitionCriteria(() => true), true),
            new ("LASERFIRE_LOOP", "LASEREND", new FSMTransitionCriteria(() => handState == EHandState.Idle), false),
            new ("LASERFIRE", "LASEREND", new FSMTransitionCriteria(() => handState == EHandState.Idle), false),
            new ("LASEREND", "IDLE", new FSMTransitionCriteria(() => true), true),
        };
        
        topdownActor.animator.SetTransition(transitions);
    }

    [ClientRpc]
    public void RpcChangeHandState(EHandState state)
    {
        // The only assignment of handState, so every state change reaches clients through this
        // call.
        handState = state;
    }

    protected override void Update()
    {
        base.Update();

        if (attackWarningObject)
        {
            if (!attackWarningObject.IsSpawned)
            {
                attackWarningObject = null;
            }
            else
            {
                attackWarningObject.transform.position = transform.position + new Vector3(0f, 0.75f, 0f);
            }
        }

        if (isServer)
        {
            if (handState == EHandState.StompUp)
            {
                // Worked example: at height 0 with target 6 and speed 2 the rate is 12 per second.
                // At height 3 it would be 6, so it is raised to 7. The rise slows near the top but
                // never stalls.
                var updateHeight = (stompTargetHeight - handYPos) * stompUpSpeed;

                if (updateHeight < 7f)
                {
                    updateHeight = 7f;
                }
                NetworkhandYPos += updateHeight * Time.deltaTime;
                
                // Snaps exactly to the target height and holds in StompWait until StompDown is
                // called.
                if (handYPos >= stompTargetHeight)
                {
                    NetworkhandYPos = stompTargetHeight;
                    RpcChangeHandState(EHandState.StompWait);
                }
            }
            else if (handState == EHandState.StompDown)
            {
                // At 40 per second a slam from height 6 reaches the ground in 0.15 seconds.
                NetworkhandYPos -= stompDownSpeed * Time.deltaTime;

                if (handYPos < 0)
                {
                    NetworkhandYPos = 0;
                }

                if (handYPos <= 0f)
                {
                    //공격 넣을 곳.
                    if (!isSafetyStampDown)
                    {
                        var stampPosition = transform.position + new Vector3(0f, 0.75f, 0f);
                        // The hit spawns at the same point 0.75 above the hand that the warning
                        // and camera shake use.
                        MeleeCollision.Pool.Spawn(stompCollisionPrefab.gameObject, stampPosition, false,
                            EDamageFromType.DirectAttack, "BasicAttack", parent.RequestStandardDamage(), 25, 5f,
                            parent, parent.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, stampPosition, stampPosition);
                    }
                    else
                    {
                        isSafetyStampDown = false;
                    }

                    // The shake and the Idle state are sent before the callback runs. The callback
                    // is then cleared so a later landing cannot fire it again.
                    RpcStompDown();
                    RpcChangeHandState(EHandState.Idle);
                    onStampDown?.Invoke();
                    onStampDown = null;
                }
            }
            else if (handState == EHandState.Idle)
            {
                //Nothing..
            }
            else if (handState is EHandState.LaserReady or EHandState.LaserFire)
            {
                // Gravity only acts during LaserReady and LaserFire; the height is clamped so the
                // hand rests at zero.
                gravityVelocity += -12.5f * Time.deltaTime;
                NetworkhandYPos += gravityVelocity * Time.deltaTime;
                if (handYPos < 0)
                {
                    NetworkhandYPos = 0;
                }
            }

            if (isMoving)
            {
                // A stomp target overrides the stored goal every frame, so the hand keeps chasing
                // it until StopMove, StompDown or Cancel.
                if (stompTarget)
                {
                    moveTargetPosition = stompTarget.position;
                }

                // Distance is measured on X and Y only.
                var toDistance = (Vector2)(moveTargetPosition - transform.position);

                var target = nearMoveSpeed;
                // Example: at 2 units away the target speed is 12; within 1.25 units it drops to
                // 5.
                if (toDistance.magnitude > maximumMoveDistance)
                {
                    target = MaximumMoveSpeed;
                }

                
                // The speed ramps toward the target speed by upSpeed when rising and downSpeed
                // when falling. Going from 0 to 12 takes 0.8 seconds at 15 per second.
                movementSpeed = Mathf.MoveTowards(movementSpeed, target, movementSpeed > target ? downSpeed * Time.deltaTime : upSpeed * Time.deltaTime);
                
                
                transform.position = Vector3.MoveTowards(transform.position, moveTargetPosition, movementSpeed * moveMultiplier * Time.deltaTime);

                // Arrival is tested on the distance taken before this frame's step, and only when
                // no stomp target is set.
                if (stompTarget == null && toDistance.magnitude <= 0.1f)
                {
                    isMoving = false;
                }
            }

            // The layer RPC is sent only when the layer actually differs, so a steady state sends
            // nothing per frame.
            if (handState == EHandState.Idle && !isMoving)
            {
                if (gameObject.layer != BlockableLayer)
                {
                    RpcChangeLayer(BlockableLayer);    
                }
            }
            else
            {
                if (gameObject.layer != 0)
                {
                    RpcChangeLayer(0);
                }
            }
        }
        // Runs on every peer, so both the server and clients render the synced height.
        topdownActor.YPos = handYPos;
    }

    [ClientRpc]
    public void RpcStompDown()
    {
        var stampPosition = transform.position + new Vector3(0f, 0.75f, 0f); 
        // The shake is centred on the same point where the stomp hit spawns.
        GameCamera.Instance.targetTracker.CreateCameraShaking(stampPosition, EShakeCameraType.Impact, Vector2.up * 0.1875f, 0.2f, 1f);
    }

    [ClientRpc]
    public void RpcChangeLayer(int layer)
    {
        gameObject.layer = layer;
    }

    /// <summary>
    /// Runs after Update has moved the hand, so the laser starts each rendered frame at the hand's
    /// final position. A despawned laser just drops its reference.
    /// </summary>
    private void LateUpdate()
    {
        if (!isServer)
        {
            return;
        }

        if (currentLaser)
        {
            if (!currentLaser.IsSpawned)
            {
                currentLaser = null;
                return;
            }
            
            currentLaser.transform.position = transform.position + laserFireOffset;
        }
    }

    /// <summary>
    /// Clears the warning, laser, stomp target and current speed, then returns to Idle. isMoving is
    /// left as it is, so a pending move resumes from zero speed.
    /// </summary>
    public void Cancel()
    {
        if (attackWarningObject)
        {
            attackWarningObject.Despawn();
            attackWarningObject = null;
        }

        if (currentLaser)
        {
            currentLaser.Despawn();
            currentLaser = null;
        }        
        
        stompTarget = null;
        movementSpeed = 0f;
        
        RpcChangeHandState(EHandState.Idle);
    }

    /// <summary>
    /// Forwards damage to the parent, so the hand shares the parent's health, and flashes red only
    /// on Success. Without a parent the hand takes the damage itself.
    /// </summary>
    public override EApplyDamageResult ApplyDamage(DamageInstance damage)
    {
        if (parent)
        {
            var result = parent.ApplyDamage(damage);
            if (result == EApplyDamageResult.Success)
            {
                RpcDamageRed();
            }
            
            return result;
        }
        else
        {
            return base.ApplyDamage(damage);
        }
    }

    [ClientRpc]
    private void RpcDamageRed()
    {
        if (unitOverlaySprite)
        {
            unitOverlaySprite.SetDamaged();
        }
    }

    [ClientRpc]
    public void RpcOnApplyDamage(int damageResult, Vector3 direction, bool isCritical, bool showDamage, bool useCustomColor, Color customColor)
    {
        if (unitOverlaySprite)
        {
            unitOverlaySprite.SetDamaged();
        }
        
        var hitFx = ParticleFx.Pool.Spawn("Blood", transform.position + new Vector3(0f, 0.0001f), null);
        hitFx.SetBodyYPos(topdownActor.CenterYPos);
        // Rotates the blood effect to the hit direction.
        hitFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction)));

        if (showDamage)
        {
            if (!UIManager.Instance.IsHidden)
            {
                var particle = UIManager.Pool.Spawn<UI_DamageParticle>(transform.position);

                // A custom color overrides both the yellow critical color and the white normal
                // color.
                var color = isCritical ? Color.yellow : Color.white;
                if (useCustomColor)
                {
                    color = customColor;
                }
                particle.SetDamage(damageResult.ToString(), color);   
            }
        }
    }

    public void LaserReady()
    {
        if (!isServer)
        {
            return;
        }

        // A laser can only start from Idle; LaserFire and LaserEnd each require the state set by
        // the previous step.
        if (handState != EHandState.Idle)
        {
            return;
        }

        RpcChangeHandState(EHandState.LaserReady);
    }

    public void LaserFire()
    {
        if (!isServer)
        {
            return;
        }

        if (handState != EHandState.LaserReady)
        {
            return;
        }
        
        RpcChangeHandState(EHandState.LaserFire);
    }

    public void LaserEnd()
    {
        if (!isServer)
        {
            return;
        }

        if (handState != EHandState.LaserFire)
        {
            return;
        }
        RpcChangeHandState(EHandState.Idle);
    }

    /// <summary>
    /// movementSpeed is not reset here, so a new goal keeps the speed of the previous move.
    /// </summary>
    public void SetMove(Vector3 targetPosition, float moveMultiplier = 1f)
    {
        if (!isServer)
        {
            return;
        }
        
        isMoving = true;
        moveTargetPosition = targetPosition;

        this.moveMultiplier = moveMultiplier;
    }

    public void SetStompTarget(Transform target)
    {
        if (!isServer)
        {
            return;
        }
        
        stompTarget = target;
    }

    /// <summary>
    /// stompTarget is kept, so a later SetMove resumes chasing it.
    /// </summary>
    public void StopMove()
    {
        if (!isServer)
        {
            return;
        }
        
        isMoving = false;
        moveMultiplier = 1f;
    }

    public void StompUp(Transform target, float moveMultiplier = 1f)
    {
        if (!isServer)
        {
            return;
        }
        
        // A stomp only starts from Idle. With no target, the hand moves to its current position,
        // which ends the move on the next frame.
        if (handState != EHandState.Idle)
        {
            return;
        }

        stompTarget = target;

        if (stompTarget != null)
        {
            SetMove(target.position, moveMultiplier);
        }
        else
        {
            SetMove(transform.position, moveMultiplier);
        }

        RpcChangeHandState(EHandState.StompUp);
    }

    public void ShowStompWarning(float warningTime)
    {
        // With no CombatManager present the warning is always shown; otherwise
        // CheckAttackWarningVisible decides.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(parent))
        {
            RpcCreateWarning(warningTime);   
        }
    }

    [ClientRpc]
    public void RpcCreateWarning(float time)
    {
        // The warning is drawn 1.2 times wider than the stomp hit area and at the same height.
        var effectSize = stompCollisionPrefab.GetSize(0f);
        effectSize.x *= 1.2f;
        effectSize.y *= 1f;

        var stampPosition = transform.position + new Vector3(0f, 0.75f, 0f);
        attackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(stampPosition, effectSize, 0f, time, 0f, AOEWarningFactory.HostileWarningColor);
    }    
    public void StompDown(Action stompAction, bool isSafetyStampDown = false)
    {
        if (!isServer)
        {
            return;
        }
        
        // Accepted in StompUp as well as StompWait, so the slam can start before the hand reaches
        // full height. It also stops all horizontal movement first.
        if (handState != EHandState.StompUp && handState != EHandState.StompWait)
        {
            return;
        }

        isMoving = false;
        stompTarget = null;
        stompBeginPosition = transform.position;

        stompStartHeight = topdownActor.YPos;
        onStampDown = stompAction;
        this.isSafetyStampDown = isSafetyStampDown;

        if (stompDustFxPrefabsByDirection.Length > 0)
        {
            // The integer Random.Range excludes its upper bound, so with 8 prefabs the count is 4
            // to 7.
            var count = Random.Range(4, stompDustFxPrefabsByDirection.Length);
            var step = 360f / count;

            for (var i = 0; i < count; i++)
            {
                var angle = step * i + Random.Range(0f, 90f);
                // Example: with a count of 4, i of 1 and a jitter of 30, the angle is 120 and the
                // index is 120 / 360 * 8 = 2.67, rounded to 3. An angle of 355 rounds to 8, and
                // the modulo wraps it to 0.
                var idx = Mathf.RoundToInt(angle / 360f * stompDustFxPrefabsByDirection.Length) % stompDustFxPrefabsByDirection.Length;
                var offset = Mathf.Lerp(0.4f, 0.6f, Random.Range(0f, 1f));
                // Each puff sits 0.4 to 0.6 units from a point 1.2 above the hand, on the side
                // opposite its angle.
                var createPos = transform.position + Vector3.up * 1.2f + BratavexUtility.GetVector3FromAngle(angle + 180) * offset;

                // The index and position are chosen on the server, so every client shows the same
                // dust.
                RpcCreateStompDustFx(idx, createPos);
            }
        }

        
        RpcChangeHandState(EHandState.StompDown);
    }

    [ClientRpc]
    public void RpcCreateStompDustFx(int idx, Vector3 createPos)
    {
        SpriteFx.Pool.Spawn(stompDustFxPrefabsByDirection[idx], createPos);
    }

    public void FireShockwave()
    {
        if (!isServer)
        {
            return;
        }
        
        var createPos = transform.position + new Vector3(0f, 0.75f);
        var offset = Random.Range(0f, 90f);
        var c = 0;
        
        // Six bullets go out 60 degrees apart, all turned by one random offset of 0 to 90. In hard
        // mode bullets 0, 2 and 4 use the hard prefab.
        for (var angle = 0f; angle < 360f; angle += 60)
        {
            // The aim point is one unit out from the spawn point in each bullet's direction.
            var target = createPos + BratavexUtility.GetVector3FromAngle(angle + offset);

            var bullet = shockwaveBulletPrefab;

            if (hardPatternActivated && c % 2 == 0)
            {
                bullet = hardShockwaveBulletPrefab;
            }
            
            Bullet.Pool.Spawn(bullet, createPos, false,
                EDamageFromType.DirectAttack, "BasicAttack", parent.RequestStandardDamage(), 25, 1.5f,
                parent, parent.GetHostileFactionLayers(EDamageFromType.DirectAttack), motionDataBegin: createPos, motionDataEnd: target);
            
            c++;
        }

        RpcShockwaveCameraShakeing(createPos);
    }


    [ClientRpc]
    public void RpcShockwaveCameraShakeing(Vector3 position)
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(position, EShakeCameraType.Continous, Vector2.one * 0.125f, 0.2f, 1f);
    }
    
    public void FireLaserAnimation()
    {
        if (!isServer)
        {
            return;
        }
        
        // Any existing laser is despawned first, so each hand has at most one laser.
        if (currentLaser)
        {
            currentLaser.Despawn();
            currentLaser = null;
        }
        
        var createPos = transform.position + laserFireOffset;

        // The left hand fires to the right and the right hand fires to the left, each 3 units
        // across, at half the parent's standard damage.
        if (handSide == EHandSide.Left)
        {
            currentLaser = Bullet.Pool.Spawn(laserPrefab, createPos, false,
                EDamageFromType.DirectAttack, "BasicAttack", parent.RequestStandardDamage() * 0.5f, 0, 0f,
                parent, parent.GetHostileFactionLayers(EDamageFromType.DirectAttack), 1.5f, motionDataBegin: createPos, motionDataEnd: createPos + Vector3.right * 3f);
        }
        else
        {
            currentLaser = Bullet.Pool.Spawn(laserPrefab, createPos, false,
                EDamageFromType.DirectAttack, "BasicAttack", parent.RequestStandardDamage() * 0.5f, 0, 0f,
                parent, parent.GetHostileFactionLayers(EDamageFromType.DirectAttack), 1.5f, motionDataBegin: createPos, motionDataEnd: createPos + Vector3.left * 3f);
        }
    }

    public void EndLaserAnimation()
    {
        if (!isServer)
        {
            return;
        }
        
        if (currentLaser)
        {
            currentLaser.Despawn();
            currentLaser = null;
        }
    }
}
