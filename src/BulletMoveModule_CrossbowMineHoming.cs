/*
 * Drives a homing mine that hops up on launch, settles, and then crawls toward its homing target,
 * either along a computed path or by direct acceleration, until a hostile creature comes within
 * range. Phase and velocity are SyncVars, so ClientMove on clients can flip the sprite and spawn
 * move effects from them. OnMove steps the phases, requests paths on a timer, and moves the
 * transform directly. Every 0.2 seconds it scans creatures; a hit either destroys the bullet or
 * makes it brake to a halt, depending on checkRangeType.
 */
using System;
using Mirror;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;


public class BulletMoveModule_CrossbowMineHoming : BulletMoveModule
{
    [Header("Move")]
    [SyncVar]
	public int movementPhase;

	public int NetworkmovementPhase
	{
		get => movementPhase;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref movementPhase, 2uL, null);
	}

    [SyncVar] public Vector2 velocity = Vector2.zero;

    public Vector2 Networkvelocity
    {
        get => velocity;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref velocity, 4uL, null);
    }

    private Timer phase0Timer = new Timer(0.6f);
    public float moveSpeed = 8;
    public float stopSpeed = 0.5f;
    public GameObject moveFxPrefab;
    public Timer moveFxTimer = new Timer(0.2f);

    [Header("Explosion Check")]
    public ECheckRangeType checkRangeType;
    public float checkRange = 2;
    private Timer checkTimer = new Timer(0.2f);
    public Animator2D_SpriteRenderer animator;
    private long hostileLayers;
    /// <summary>
    /// Set once a hostile is in range. From then on, steering and scanning stop.
    /// </summary>
    private bool isChecked;

    [Header("Pathfinding")] 
    public PathSeeker seeker;
    public Timer repathTimer = new Timer(1.25f);

    private bool canUsePathfindingFeature;
    private bool isPathfindingCalculated;
    private int currentPathNodeIdx;
    private Vector3 pathDestination;
    private PathResult calculatedPath;
    /// <summary>
    /// CurrentPathNode indexes the path directly, so read it only while this holds.
    /// </summary>
    public bool IsPathAvailable => isPathfindingCalculated && calculatedPath != null && calculatedPath.vectorPath.Count > 0;
    public Vector3 CurrentPathNode => calculatedPath.vectorPath[currentPathNodeIdx];

	private void Start()
    {
        if(animator)
        {
            List<FSMTransitionMetadata> metadata = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "GROUND", new FSMTransitionCriteria(()=>this.TopdownRigidbody.IsGrounded)),
                new FSMTransitionMetadata("GROUND", "GROUND_STOP", new FSMTransitionCriteria(()=>true), true),
                new FSMTransitionMetadata("GROUND_STOP", "GROUND_LOOP", new FSMTransitionCriteria(()=>velocity.magnitude > 0.1f)),
                new FSMTransitionMetadata("GROUND_LOOP", "GROUND_STOP", new FSMTransitionCriteria(()=>velocity.magnitude < 0.1f)),
            };
            animator.SetTransition(metadata);
        }

        // Pathfinding is used only when a seeker is assigned. Otherwise phase 1 accelerates
        // straight at the target.
        if (seeker) canUsePathfindingFeature = true;
	}
    public override void ClientMove()
    {
        base.ClientMove();

        if (velocity.magnitude > 0.1f)
        {
            if(movementPhase == 1 && moveFxPrefab != null && moveFxTimer.Update(Time.deltaTime) && moveFxPrefab)
            {
                SpriteFx.Pool.Spawn(moveFxPrefab, transform.position, null);
            }
            animator.spriteRenderer.flipX = velocity.x < 0;
        }
    }
    public override int OnMove(RaycastHit2D[] hits)
    {
        if (CanMove)
        {
            if (canUsePathfindingFeature)
            {
                // The repath timer advances here once per frame. CalculatePath then checks it with
                // Update(0f), so no time is added twice.
                repathTimer.AddTimer(Time.deltaTime);
                if (Bullet.HomingTarget) CalculatePath(Bullet.HomingTarget.transform.position);
            }

            if (movementPhase == 0)
            {
                Networkvelocity = Vector2.MoveTowards(velocity, Vector2.zero, 0.5f * Time.deltaTime);
                // The 0.6-second settle timer only counts while grounded; airborne frames leave it
                // untouched.
                if (this.TopdownRigidbody.IsGrounded && phase0Timer.Update(Time.deltaTime))
                {
                    NetworkmovementPhase = 1;
                }
            }
            else if (movementPhase == 1)
            {
                if (Bullet.isHomingTargetEnabled)
                {
                    if (canUsePathfindingFeature)
                    {
                        if (IsPathAvailable && !isChecked)
                        {
                            Vector2 dist = this.CurrentPathNode - this.transform.position;
                            // A node closer than 0.5 is consumed, and the velocity keeps its last
                            // value for that frame.
                            if(dist.magnitude < 0.5f)
                            {
                                MoveNextPathNode();
                            }
                            else
                            {
                                Networkvelocity = dist.normalized * moveSpeed;
                            }
                        }
                        else
                        {
                            // With no usable path, or once triggered, the mine brakes at stopSpeed
                            // per second.
                            Networkvelocity = Vector2.MoveTowards(velocity, Vector2.zero, stopSpeed * Time.deltaTime);
                        }
                    }
                    else
                    {
                        if (Bullet.HomingTarget && !isChecked)
                        {
                            Vector2 dist = Bullet.HomingTarget.transform.position - transform.position;
                            // Adds moveSpeed per second of acceleration toward the target on top
                            // of the current velocity.
                            Networkvelocity = velocity + dist.normalized * moveSpeed * Time.deltaTime;
                        }
                        else
                        {
                            Networkvelocity = Vector2.MoveTowards(velocity, Vector2.zero, stopSpeed * Time.deltaTime);
                        }
                    }
                }
            }

            // Position changes directly with no collision sweep, and OnMove returns 0 hits.
            transform.position += ((Vector3)velocity) * Time.deltaTime;

            if(!isChecked && checkTimer.Update(Time.deltaTime))
            {
                UnitAvatar myowner = Bullet.NetworkOwner;
                foreach (UnitAvatar avatar in CombatManager.Instance.AllCreatures)
                {
                    if (avatar == null || avatar.IsDead || avatar.canBeTarget.IsFalse()) continue;

                    if (myowner != null && avatar == myowner)
                        continue;

                    if (avatar.TopdownActor.YPos > 5) continue;
                    if (avatar.gameObject.activeSelf == false || CombatManager.ContainsAttackableFaction(hostileLayers, avatar.faction) == false) 
                        continue;

                    if ((transform.position - avatar.transform.position).sqrMagnitude < checkRange * checkRange)
                    {
                        isChecked = true;
                        break;
                    }
                }
            }
            // With Stop, the mine stays alive and the braking branches bring it to rest.
            if (isChecked && checkRangeType == ECheckRangeType.Explosion)
                Bullet.DestroySelf(false);
        }
        return 0;
    }
    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        CanMove = true;
        // Starts with a small random drift under 0.5 and a random upward launch between 4 and 5.
        Networkvelocity = UnityEngine.Random.insideUnitCircle * 0.5f;

        float z = UnityEngine.Random.Range(0f, 1f);
        this.TopdownRigidbody.SetGravityVelocity(4 + z);
        hostileLayers = this.Bullet.NetworkOwner.GetHostileFactionLayers(EDamageFromType.None);
    }

    protected void CalculatePath(Vector3 destination)
    {
        if (!this.seeker) return;
        // The flag is cleared while a request is pending, so phase 1 brakes until a usable result
        // arrives.
        if(repathTimer.Update(0f))
        {
            isPathfindingCalculated = false;
            pathDestination = destination;
            this.seeker.StartPath(base.transform.position, destination, OnPathComplete);
        }
    }
    public bool MoveNextPathNode()
    {
        // Past the last node the path is marked spent and true is returned.
        if (isPathfindingCalculated) currentPathNodeIdx++;
        if (currentPathNodeIdx > calculatedPath.vectorPath.Count - 1)
        {
            isPathfindingCalculated = false;
            return true;
        }
        return false;
    }
    private void OnPathComplete(PathResult result)
    {
        // Releases the previous result before claiming the new one, so only one path is held at a
        // time.
        if (calculatedPath != null) calculatedPath.Release(this);

        this.calculatedPath = result;
        this.calculatedPath.Claim(this);

        if(this.calculatedPath.vectorPath.Count > 1)
        {
            // Following starts at the second node, skipping the first.
            currentPathNodeIdx = 1;
            Vector3 destination = this.calculatedPath.vectorPath[this.calculatedPath.vectorPath.Count - 1];
            // A path is followed only if it ends within about 0.82 units of the requested
            // destination (0.6666 squared). Otherwise the flag stays false and the mine brakes.
            if ((destination - pathDestination).sqrMagnitude < 0.6666f)
            {
                isPathfindingCalculated = true;
            }
        }
        else
        {
            // A path of one node or none is never followed.
            currentPathNodeIdx = 0;
        }
    }
    public enum ECheckRangeType 
    { 
        Explosion, 
        Stop
    }
}
