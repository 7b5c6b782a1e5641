/*
 * Drives a thrown crystal that flies, bounces off tiles, lands and then fires a laser at where its
 * target last stood. The server moves the object's transform along throwDirection and fakes a jump
 * arc by moving the body child's local height. It reflects the path off walls and, after landing
 * and a delay, picks the laser angle. Clients get ClientRpcs that set animator triggers, play
 * sounds and draw the warning line, while synced gravity and isGrounded let them spin the body in
 * step. FireLaserForAnimation spawns the laser and DestoryForAnimation removes the object, each
 * doing that work only on the server.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using FMODUnity;
using System.Runtime.InteropServices;

public class DemonLaserCrystal : NetworkBehaviour
{
    public Transform body;
    public Animator2D_SpriteRenderer animator;
    /// <summary>
    /// Initialize scales this by a random factor in [1 - gravityRandomRange, 1 +
    /// gravityRandomRange]: with the default 0.4 and 9.81, the result lies between about 5.89 and
    /// 13.73.
    /// </summary>
    [SyncVar]
    public float gravity = 9.81f;

    /// <summary>
    /// Writing through this property rather than the field is what marks the value dirty (bit 1) so
    /// Mirror sends it to clients.
    /// </summary>
    public float Networkgravity
    {
        get => gravity;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref gravity, 1uL, null);
    }

    public float gravityRandomRange = 0.4f;
    public float defaultGroundHeight = 0.5f;
    public float rotationSpeed = 720f;
    /// <summary>
    /// Either 1 or -1, picked in Initialize; it flips the spin direction applied in Update.
    /// </summary>
    private int rotationDirection = 1;

    private Unit_CrystalDemon owner = null;
    private UnitAvatar target = null;

    private Trigger fireTrigger = new Trigger();
    private Trigger forceEndTrigger = new Trigger();

    private bool isReady = false;
    /// <summary>
    /// Refreshed every frame while the target exists, so the laser still aims at the last known
    /// spot if the target is gone by firing time.
    /// </summary>
    private Vector3 prevTargetPosition = Vector3.zero;
    /// <summary>
    /// Vertical speed of the body, starting at throwPower and lowered by gravity each frame until
    /// landing.
    /// </summary>
    private float curHeightVelocity = 0f;
    private Vector3 throwDirection = Vector3.zero;
    private float throwSpeed = 5f;

    private bool isStopped = false;
    private bool isDestroyed = false;

    private Timer raycastIntervalTimer = new Timer(0.1f);

    /// <summary>
    /// Synced to clients (dirty bit 2) so they know when to stop spinning the body.
    /// </summary>
    [SyncVar]
    public bool isGrounded = false;

    public bool NetworkisGrounded
    {
        get => isGrounded;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isGrounded, 2uL, null);
    }

    [Header("Laser")]
    public GameObject laserPrefab = null;
    public Transform laserFirePoint = null;
    public Timer laserFireDelayTimer = new Timer(1f);
    private bool isLaserFired = false;

    public StudioEventEmitter bounceSoundEvent = null;
    public StudioEventEmitter fireSoundEvent = null;

    [Header("Laser Warning")]
    public float laserWarningTime = 1f;
    private UI_AOEWarning_RangeAttackLine laserWarning = null;
    /// <summary>
    /// Chosen on the server when the fire delay ends, then used by FireLaserForAnimation and passed
    /// to clients for the warning.
    /// </summary>
    private float laserAngle = 0f;

    void Start()
    {
        // IDLE goes to FIRE when RpcFire sets fireTrigger, and any state goes to END once
        // RpcForceEnd sets forceEndTrigger.
        animator.SetTransition(new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "FIRE", () => fireTrigger.IsTriggered()),
            new FSMTransitionMetadata("ANY", "END", () => forceEndTrigger.IsTriggered()),
        });
    }

    /// <summary>
    /// Reads target.transform at once, so target must be non-null here. The early RaycastUpdate
    /// reflects a throw that starts against a wall before the first move.
    /// </summary>
    public void Initialize(Unit_CrystalDemon owner, UnitAvatar target, Vector3 throwDirection, float throwSpeed, float throwPower)
    {
        this.owner = owner;
        this.target = target;
        prevTargetPosition = target.transform.position;
        this.throwDirection = throwDirection;
        this.throwSpeed = throwSpeed;
        this.curHeightVelocity = throwPower;

        isStopped = false;
        
        rotationDirection = BratavexUtility.GetRandomSign();

        Networkgravity = gravity * Random.Range(1 - gravityRandomRange, 1 + gravityRandomRange);

        RaycastUpdate();
    }

    // Update is called once per frame
    void Update()
    {
        // Runs on every peer, but only the server's copy feeds laserAngle.
        if(target != null)
        {
            prevTargetPosition = target.transform.position;
        }

        if (isServer)
        {
            // Wall checks run only while the crystal still slides, every 0.1 s, not every frame.
            if (!isStopped && raycastIntervalTimer.Update(Time.deltaTime))
            {
                RaycastUpdate();
            }

            if (!isDestroyed)
            {
                if (!isStopped)
                {
                    // Ground movement is on the root transform, while height lives on
                    // body.localPosition, so the arc does not change the position used for
                    // raycasts and aiming.
                    this.transform.position += throwDirection * throwSpeed * Time.deltaTime;
                }

                if (!isGrounded)
                {
                    var newLocalPos = body.localPosition;
                    newLocalPos.y += curHeightVelocity * Time.deltaTime;
                    curHeightVelocity -= gravity * Time.deltaTime;

                    // Landing needs both a falling velocity and a height at or below ground. For
                    // example, throwPower 5 and gravity 9.81 rise for about 0.51 s before the
                    // check can pass, even if the start height is already below
                    // defaultGroundHeight.
                    if (curHeightVelocity <= 0f && newLocalPos.y <= defaultGroundHeight)
                    {
                        NetworkisGrounded = true;

                        // Snaps to ground so an overshoot from a large frame time does not leave
                        // the body below the floor.
                        newLocalPos.y = defaultGroundHeight;

                        isStopped = true;
                    }

                    body.localPosition = newLocalPos;
                }

                if(isStopped && isGrounded && !isReady)
                {
                    isReady = true;
                }
            }

            // isLaserFired makes this block run once, and only after the crystal has stopped on
            // the ground.
            if(isReady && !isDestroyed && !isLaserFired)
            {
                if(laserFireDelayTimer.Update(Time.deltaTime))
                {
                    if(owner != null)
                    {
                        // The crystal leaves its owner's list at fire time, before the animation
                        // and laser play out.
                        owner.RemoveCrystal(this);
                    }

                    var direction = prevTargetPosition - this.transform.position;
                    laserAngle = BratavexUtility.GetAngle(direction);
                    isLaserFired = true;
                    RpcFire();

                    CreateLaserWarning();
                }
            }
        }

        // Clients run this too, using the synced isGrounded, so the spin stops everywhere once the
        // crystal lands.
        if (!isGrounded && !isDestroyed)
        {
            var zAngle = this.body.transform.eulerAngles.z;
            zAngle += rotationSpeed * Time.deltaTime * rotationDirection;
            this.body.transform.eulerAngles = new Vector3(0f, 0f, zAngle);
        }

        if(laserWarning != null)
        {
            // Dropping the reference once the warning is gone keeps RpcForceEnd from despawning it
            // a second time.
            if(!laserWarning.IsSpawned)
            {
                laserWarning = null;
            }
        }
    }

    /// <summary>
    /// Casts 0.25 units ahead against tiles and mirrors the planar direction off the hit normal.
    /// For example, (1,0,0) hitting a wall with normal (-1,0) becomes (-1,0,0).
    /// </summary>
    private void RaycastUpdate()
    {
        var hit = Physics2D.Raycast(this.transform.position, throwDirection, 0.25f, CombatManager.TileLayerMask);
        if (hit)
        {
            Vector2 inDir = new Vector2(throwDirection.x, throwDirection.y).normalized;
            if (Vector2.Dot(inDir, hit.normal) < 0) // 내적 결과 0보다 작다면 가까워지고 있는 상태, 0보다 크다면 멀어지는 상태
            {
                Vector2 reflect = Vector2.Reflect(inDir, hit.normal);
                // Rescaling to the old magnitude keeps the speed the same, and the z part is
                // carried over.
                throwDirection = new Vector3(reflect.x, reflect.y, throwDirection.z).normalized * throwDirection.magnitude;

                RpcPlayBounceSound();
            }
        }
    }

    [ClientRpc]
    public void RpcPlayBounceSound()
    {
        if(bounceSoundEvent)
        {
            bounceSoundEvent.Play();
        }
    }

    [ClientRpc]
    public void RpcFire()
    {
        fireTrigger.SetValue(true);
    }

    /// <summary>
    /// The sound plays on every peer that runs this, but only the server spawns the laser bullet.
    /// </summary>
    public void FireLaserForAnimation()
    {
        if (fireSoundEvent != null)
        {
            fireSoundEvent.Play();
        }

        if (!isServer)
        {
            return;
        }

        if(target)
        {
            // The laser starts 0.46875 units behind the crystal along the aim, which is why that
            // amount is added back to the length below.
            var origin = this.transform.position - BratavexUtility.GetVector3FromAngle(laserAngle) * 0.46875f;
            Vector2 endPosition;
            var laserMaxDistance = 0f;
            var countLaserDistanceHit = Physics2D.Raycast(transform.position, BratavexUtility.GetVector3FromAngle(laserAngle), 15f, CombatManager.TileLayerMask);
            if (countLaserDistanceHit)
            {
                // A wall closer than 0.9375 still gives a 0.9375 beam. A wall at 4 gives 4 +
                // 0.46875 = 4.46875, and with no hit within 15 the length is 15.46875.
                if(countLaserDistanceHit.distance <= 0.9375f)
                {
                    endPosition = this.transform.position + BratavexUtility.GetVector3FromAngle(laserAngle) * 0.9375f;
                    laserMaxDistance = 0.9375f;
                }
                else
                {
                    endPosition = countLaserDistanceHit.point;
                    laserMaxDistance = countLaserDistanceHit.distance;
                }
            }
            else
            {
                endPosition = this.transform.position + BratavexUtility.GetVector3FromAngle(laserAngle) * 15f;
                laserMaxDistance = 15f;
            }

            laserMaxDistance += 0.46875f;

            var crystalDemonLaser = Bullet.Pool.Spawn(laserPrefab, origin, true, EDamageFromType.DirectAttack, null, owner.RequestStandardDamage(), 0, 0f, owner, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), 3f, origin, endPosition, null, null, 0f, EDamageElementalType.Normal , true);
            // The length is set after spawning through the network property so clients draw the
            // same beam length.
            crystalDemonLaser.GetComponent<BulletMoveModule_Laser>().NetworkmaxLaserDistance = laserMaxDistance;
        }
    }

    public void CreateLaserWarning()
    {
        if (!isServer)
        {
            return;
        }
        
        // Sends the angle chosen on the server so every client draws the warning along the same
        // line.
        RpcCreateLaserWarning(laserAngle, owner.GetHostileFactionLayers(EDamageFromType.None));
    }

    [ClientRpc]
    public void RpcCreateLaserWarning(float angle, long hostileFactionLayer)
    {
        // Clients with no CombatManager always draw the line; otherwise it is drawn only when
        // warnings are visible for these hostile layers.
        if(CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(hostileFactionLayer))
        {
            var screstRangeHit = Physics2D.Raycast(this.transform.position, BratavexUtility.GetVector3FromAngle(angle), 15f, CombatManager.TileLayerMask);
            if (screstRangeHit)
            {
                var g_range = screstRangeHit.distance;
                // Uses the same clamp and extra 0.46875 as the laser, but the line starts at the
                // crystal itself. A hit at 0.5 gives 0.9375 + 0.46875 = 1.40625.
                if(g_range < 0.9375f)
                {
                    g_range = 0.9375f;
                }

                g_range += 0.46875f;
                laserWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(this.transform.position, this.transform.position + BratavexUtility.GetVector3FromAngle(angle) * g_range, AOEWarningFactory.HostileWarningColor, laserWarningTime);
            }
            else
            {
                laserWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(this.transform.position, this.transform.position + BratavexUtility.GetVector3FromAngle(angle) * 15f, AOEWarningFactory.HostileWarningColor, laserWarningTime);
            }
        }
    }

    /// <summary>
    /// On the server, isDestroyed stops the movement, the laser timer and the spin. The RPC then
    /// plays END and clears the warning on every client.
    /// </summary>
    public void ForceEnd()
    {
        if (!isServer)
        {
            return;
        }

        isDestroyed = true;
        RpcForceEnd();
    }

    [ClientRpc]
    public void RpcForceEnd()
    {
        forceEndTrigger.SetValue(true);
        if(laserWarning != null)
        {
            laserWarning.Despawn();
            laserWarning = null;
        }
    }

    /// <summary>
    /// Only the server destroys the networked object, and Mirror removes the client copies.
    /// </summary>
    public void DestoryForAnimation()
    {
        if (!isServer)
        {
            return;
        }

        NetworkServer.Destroy(this.gameObject);
    }
}
