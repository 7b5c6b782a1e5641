/*
 * Moves a scenario actor each frame in one of three modes: a requested cut-scene walk toward a
 * target, following the current player within a distance band, or standing still. On ticks of
 * switchMatchingTimer it also starts linked cut scenes, each once, when their switches turn on.
 * Either mode produces moveVelocity, which is handed to the rigidbody or added to the position,
 * and isMoving then drives the IDLE/MOVE animator transitions set up in Start. When a PathSeeker
 * is present, CalculatePath requests a route, OnPathComplete accepts it and sets the node index,
 * and MoveNextPathNode walks that index along the path.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScenarioProp : MonoBehaviour
{
    /// <summary>
    /// Pairs a switch name with the cut scene to play when that switch is on.
    /// </summary>
    [System.Serializable]
    public class SwitchMatching
    {
        public CutScenePlayer player;
        public string switchName = "";
    }

    [Header("Switch Matching")]
    public List<SwitchMatching> switchMatchings = new List<SwitchMatching>();
    /// <summary>
    /// Switch checks run only on frames where this timer's Update returns true, not every frame.
    /// </summary>
    public Timer switchMatchingTimer = new Timer(0.25f);

    [Header("Move")]
    public float moveSpeed = 4.0f;
    private Vector3 moveVelocity = Vector3.zero;
    /// <summary>
    /// Facing sign, +1 or -1, written into localScale.x; Mathf.Sign(0) returns 1, so a zero x value
    /// faces right.
    /// </summary>
    private int currentDirection = 1;
    public bool lookAtDirection = true;
    /// <summary>
    /// Gates only the far-distance teleport in follow mode.
    /// </summary>
    private Timer teleportDelayTimer = new Timer(2.0f, false, false);

    [Header("Follow Player")]
    public bool followPlayer = false;
    public bool doNotFollowPlayerDuringCutScene = false;
    /// <summary>
    /// Follow-mode hysteresis state: None holds still, Closer walks toward the player and Farther
    /// backs away.
    /// </summary>
    private EApproachMovementType followApproachType = EApproachMovementType.None;

    [Header("Pathfinding")]
    private Timer repathTimer = new Timer(1.25f);
    /// <summary>
    /// Set only when the latest path ends near its requested destination; cleared on repath and
    /// when the node index runs past the end.
    /// </summary>
    private bool isPathfindingCalculated;
    /// <summary>
    /// Index into calculatedPath.vectorPath of the node being walked toward; OnPathComplete starts
    /// it at 1 for multi-node paths.
    /// </summary>
    private int currentPathNodeIdx;
    private Vector3 pathDestination;
    private PathResult calculatedPath;

    [Header("CutScene Move")]
    public bool requestedActorMove;
    public bool requestedActorLookAtDirection = true;
    private Vector3 cutSceneTargetPosition;
    private float cutSceneMoveTime;
    /// <summary>
    /// Overwritten by SetCutSceneMoving each time a cut-scene move starts.
    /// </summary>
    private float cutSceneMoveStopDistance = 1f;

    [Header("Components")]
    public TopdownActorRenderingMetadata topdownActorRenderingMetadata;
    public TopdownRigidbodyLocal topdownRigidbodyLocal;

    private bool isMoving;
    private PathSeeker seeker;

    /// <summary>
    /// Pathfinding is used only if Awake found a PathSeeker on this GameObject.
    /// </summary>
    public bool IsUsingPathfinding => seeker != null;
    public bool IsPathAvailable => isPathfindingCalculated && calculatedPath != null && calculatedPath.vectorPath.Count > 0;
    /// <summary>
    /// Has no bounds check, so both movement branches read it only after IsPathAvailable is true.
    /// </summary>
    public Vector3 CurrentPathNode => calculatedPath.vectorPath[currentPathNodeIdx];
    public bool IsCutSceneMoving => requestedActorMove;

    /// <summary>
    /// The cut scene this prop started. While set, the end-of-Update facing flip is skipped and
    /// doNotFollowPlayerDuringCutScene can freeze following; it is cleared once the cut scene stops
    /// playing.
    /// </summary>
    private CutScenePlayer currentCutScenePlayer;

    private void Awake()
    {
        seeker = GetComponent<PathSeeker>();
    }

    private void Start()
    {
        if (topdownActorRenderingMetadata && topdownActorRenderingMetadata.animator)
        {
            // Both criteria read isMoving, which is recomputed near the end of every Update.
            var transitions = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => isMoving)),
                new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !isMoving)),
            };

            topdownActorRenderingMetadata.animator.SetTransition(transitions);
        }
    }

    private void Update()
    {
        if (switchMatchingTimer.Update(Time.deltaTime))
        {
            bool valid = true;

            // An open game-over label or a player loading screen postpones cut-scene starts; the
            // switches stay on, so a later tick can still start them.
            if (UIManager.Instance)
            {
                var gameOverLabel = UIManager.Instance.GetElement<UI_GameOverLabel>();
                if (gameOverLabel && gameOverLabel.IsOpened)
                {
                    valid = false;
                }
            }

            if (CombatManager.Instance.CurrentPlayer && CombatManager.Instance.CurrentPlayer.loadingScreenType != Loadingscreen.Type.None)
            {
                valid = false;
            }

            if (valid)
            {
                foreach (var matching in switchMatchings)
                {
                    if (SwitchManager.GetSwitch(matching.switchName))
                    {
                        // Play CutScene (Once)
                        if (!SwitchManager.GetSwitch($"{matching.switchName}_PLAYED"))
                        {
                            SwitchManager.SetSwitch($"{matching.switchName}_PLAYED", true);
                            Debug.Log("Switch Matching : " + matching.switchName + ", Play CutScene");
                            matching.player.PlayCutScene();
                            // If several matchings fire in one tick, the last one becomes the
                            // current cut scene.
                            currentCutScenePlayer = matching.player;

                            // Teleport if too far away
                            var diff = CombatManager.Instance.CurrentPlayer.transform.position - transform.position;
                            // Beyond 10 units the prop lands 1.125 units from the player in a
                            // random direction; Random.insideUnitCircle can return zero, which
                            // normalizes to zero and puts it on the player.
                            if (diff.magnitude > 10)
                            {
                                moveVelocity = Vector3.zero;
                                transform.position = CombatManager.Instance.CurrentPlayer.transform.position + (Vector3)Random.insideUnitCircle.normalized * 1.125f;
                                Debug.Log("Player is too far away, teleporting to player");
                            }
                        }
                    }
                }
            }
        }

        if (requestedActorMove)
        {
            // Counts seconds since SetCutSceneMoving; past 3 seconds the actor snaps to the
            // target.
            cutSceneMoveTime += Time.deltaTime;

            var diff = cutSceneTargetPosition - transform.position;
            // Provisional facing from the target's side; the look-at step below may overwrite it
            // from the velocity.
            currentDirection = (int)Mathf.Sign(diff.x);

            // Update path
            if (IsUsingPathfinding && repathTimer.Update(Time.deltaTime))
            {
                CalculatePath(cutSceneTargetPosition);
            }

            // Force stop
            if (cutSceneMoveTime > 3)
            {
                transform.position = cutSceneTargetPosition;
                // Zeroing diff sends the distance check into the stop branch, so the move ends on
                // this same frame.
                diff = Vector3.zero;
            }

            // With the default stop distance of 1, a target 0.8 units away counts as reached at
            // once.
            if (diff.magnitude > cutSceneMoveStopDistance)
            {
                if (IsUsingPathfinding)
                {
                    if (IsPathAvailable)
                    {
                        Vector2 nodeDiff = CurrentPathNode - transform.position;
                        // Cut-scene moves treat a node as reached within 0.25 units; follow mode
                        // uses 0.5.
                        if (nodeDiff.magnitude < 0.25f)
                        {
                            // On a node-advance frame moveVelocity is not updated and keeps last
                            // frame's value.
                            MoveNextPathNode();
                        }
                        else
                        {
                            moveVelocity = nodeDiff.normalized * moveSpeed;
                        }
                    }
                    else
                    {
                        // Stands still while the path is pending or was rejected as not reaching
                        // the target.
                        moveVelocity = Vector3.zero;
                    }
                }
                else
                {
                    moveVelocity = diff.normalized * moveSpeed;
                }
            }
            else
            {
                moveVelocity = Vector3.zero;
                // Clearing the request hands control back to the follow/idle branch on the next
                // frame.
                requestedActorMove = false;
            }

            if (requestedActorLookAtDirection)
            {
                // On the stop frame moveVelocity is zero, so the actor turns to face +1.
                currentDirection = (int)Mathf.Sign(moveVelocity.x);
                transform.localScale = new Vector3(currentDirection, 1, 1);
            }
        }
        else
        {
            if (followPlayer && CombatManager.Instance && CombatManager.Instance.CurrentPlayer)
            {
                if (currentCutScenePlayer && doNotFollowPlayerDuringCutScene)
                {
                    moveVelocity = Vector3.zero;
                }
                else
                {
                    if (IsUsingPathfinding && repathTimer.Update(Time.deltaTime))
                    {
                        CalculatePath(CombatManager.Instance.CurrentPlayer.transform.position);
                    }

                    // Calculate distance with player
                    var diff = CombatManager.Instance.CurrentPlayer.transform.position - transform.position;

                    // Teleport if too far away
                    if (diff.magnitude > 20 && teleportDelayTimer.Update(Time.deltaTime))
                    {
                        moveVelocity = Vector3.zero;
                        transform.position = CombatManager.Instance.CurrentPlayer.transform.position;
                        Debug.Log("Player is too far away, teleporting to player");
                        return;
                    }

                    // Calculate approach by distance
                    float characterRadius = 0.5f;
                    if (topdownActorRenderingMetadata)
                    {
                        characterRadius = topdownActorRenderingMetadata.size.x;
                    }

                    var distance = diff.magnitude;
                    // Hysteresis example with radius 0.5: from None, under 0.75 switches to
                    // Farther and over 3.0 to Closer; Closer and Farther both return to None at
                    // 2.5, so distances between 0.75 and 3.0 hold still.
                    if (followApproachType == EApproachMovementType.None)
                    {
                        if (distance < characterRadius + 0.25f)
                        {
                            followApproachType = EApproachMovementType.Farther;
                        }
                        else if (distance > characterRadius + 2.5f)
                        {
                            followApproachType = EApproachMovementType.Closer;
                        }
                    }
                    else if (followApproachType == EApproachMovementType.Closer)
                    {
                        if (distance <= 2f + characterRadius)
                        {
                            followApproachType = EApproachMovementType.None;
                        }
                    }
                    else if (followApproachType == EApproachMovementType.Farther)
                    {
                        if (distance >= 2f + characterRadius)
                        {
                            followApproachType = EApproachMovementType.None;
                        }
                    }

                    currentDirection = (int)Mathf.Sign(diff.x);
                    switch (followApproachType)
                    {
                        case EApproachMovementType.None:
                            moveVelocity = Vector3.zero;
                            break;
                        case EApproachMovementType.Farther:
                            // Backs straight away from the player without using the path.
                            moveVelocity = -diff.normalized * moveSpeed;
                            break;
                        case EApproachMovementType.Closer:
                            // If has node to go, move to node
                            if (IsPathAvailable)
                            {
                                Vector2 nodeDiff = CurrentPathNode - transform.position;
                                if (nodeDiff.magnitude < 0.5f)
                                {
                                    MoveNextPathNode();
                                }
                                else
                                {
                                    moveVelocity = nodeDiff.normalized * moveSpeed;
                                }
                            }
                            else if (!IsUsingPathfinding)
                            {
                                moveVelocity = diff.normalized * moveSpeed;
                            }
                            else
                            {
                                // Pathfinding is in use but no valid path exists yet, so the actor
                                // waits.
                                moveVelocity = Vector3.zero;
                            }
                            break;
                    }
                }
            }
            else
            {
                moveVelocity = Vector3.zero;
            }
        }
            

        // Velocities of 0.01 or less count as idle for the animator.
        if (moveVelocity.magnitude > 0.01f)
        {
            isMoving = true;
        }
        else
        {
            isMoving = false;
        }

        if (lookAtDirection && !currentCutScenePlayer)
        {
            transform.localScale = new Vector3(currentDirection, 1, 1);
        }

        if (topdownRigidbodyLocal)
        {
            // Passes this frame's displacement, velocity times deltaTime, not the velocity itself.
            topdownRigidbodyLocal.RequestMove(moveVelocity * Time.deltaTime);
        }
        else
        {
            transform.position += moveVelocity * Time.deltaTime;
        }

        // Runs last, so the frame a cut scene ends still skips the facing flip.
        if (currentCutScenePlayer && !currentCutScenePlayer.IsPlaying)
        {
            currentCutScenePlayer = null;
        }
    }

    /// <summary>
    /// Clears the accepted flag first, so IsPathAvailable stays false until OnPathComplete accepts
    /// the new result; pathDestination is kept so that result can be checked.
    /// </summary>
    protected void CalculatePath(Vector3 destination)
    {
        isPathfindingCalculated = false;
        pathDestination = destination;
        seeker.StartPath(transform.position, destination, OnPathComplete);
    }

    /// <summary>
    /// Advances the node index only while a path is accepted; returns true and clears the flag once
    /// the index passes the last node, which leaves IsPathAvailable false until the next repath.
    /// </summary>
    public bool MoveNextPathNode()
    {
        if (isPathfindingCalculated)
        {
            currentPathNodeIdx++;
        }

        if (currentPathNodeIdx > calculatedPath.vectorPath.Count - 1)
        {
            isPathfindingCalculated = false;
            return true;
        }

        return false;
    }

    private void OnPathComplete(PathResult result)
    {
        // The previous result is released before the new one is claimed, so this component holds
        // only the current result.
        if (calculatedPath != null)
        {
            calculatedPath.Release(this);
        }

        calculatedPath = result;
        calculatedPath.Claim(this);
        // Paths with one node or none leave the flag false, as CalculatePath already cleared it.
        if (calculatedPath.vectorPath.Count > 1)
        {
            currentPathNodeIdx = 1;

            var target = calculatedPath.vectorPath[calculatedPath.vectorPath.Count - 1];
            // A squared distance under 0.6666 means the path ends within about 0.82 units of the
            // destination; paths ending farther away are stored but not walked.
            if ((target - pathDestination).sqrMagnitude < 0.6666f)
            {
                isPathfindingCalculated = true;
            }
        }
        else
        {
            currentPathNodeIdx = 0;
        }
    }

    /// <summary>
    /// Passing false only stops the cut-scene move, and follow mode resumes next frame; passing
    /// true with pathfinding requests a path at once rather than waiting for repathTimer.
    /// </summary>
    public void SetCutSceneMoving(bool value, bool lookAtDirection, Vector3 targetPosition, float stopDistance = 1.0f)
    {
        requestedActorMove = value;
        cutSceneMoveTime = 0;
        if (value)
        {
            requestedActorLookAtDirection = lookAtDirection;
            cutSceneTargetPosition = targetPosition;
            cutSceneMoveStopDistance = stopDistance;

            if (IsUsingPathfinding)
            {
                CalculatePath(cutSceneTargetPosition);
            }
        }
    }
}
