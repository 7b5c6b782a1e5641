/*
 * Animates chain heads that wait for a start delay, slide in a straight line toward a target and
 * stop one head length short of it. The chain sprites stretch to the distance from this object to
 * the first head. Initialize aims every head and computes the stop point; Update then moves
 * through the Delay, Moving and Done states. Arrival triggers a camera shake scaled by the given
 * power, disables child animators that have finished, and disables this component.
 */
using UnityEngine;

public class QQBossSealLightChain : MonoBehaviour
{
    private enum EState
    {
        Delay,
        Moving,
        Done,
    }

    public Transform[] chainHead = new Transform[0];
    public SpriteRenderer[] chainSpriteRenderers = new SpriteRenderer[0];

    private float chainMoveStartTimer = 0f;
    private Vector2 chainTargetPosition = Vector2.zero;
    public float chainMoveSpeed = 30f;
    public float chainMoveStartDelay = 0.5f;
    public float chainMoveEndCameraShakePower = 0.5f;
    private float chainCameraShakePower = 1f;
    [Tooltip("헤드 스프라이트 크기. 타깃에서 이만큼 앞(덜)에서 멈춘다.")]
    public float headSpriteSize = 1f;

    private Vector2 chainMoveDirection = Vector2.zero;
    private Vector2 chainStopPosition = Vector2.zero;

    private EState state = EState.Delay;
    private bool hasTarget = false;

    public void Initialize(Vector2 targetPosition, float cameraShakePower)
    {
        chainCameraShakePower = cameraShakePower;
        chainTargetPosition = targetPosition;
        chainMoveStartTimer = 0f;
        state = EState.Delay;
        hasTarget = true;
        enabled = true;

        // Direction and rotation come from chainHead[0], so it needs at least one head; all heads
        // get the same angle.
        Vector2 toTargetOffset = chainTargetPosition - (Vector2)chainHead[0].position;
        chainMoveDirection = toTargetOffset.normalized;
        float chainRotation = BratavexUtility.GetAngle(toTargetOffset);
        foreach(var head in chainHead)
        head.eulerAngles = new Vector3(0f, 0f, chainRotation);

        // Example: head at (0,0), target at (10,0) and headSpriteSize 1 give a stop point of
        // (9,0).
        chainStopPosition = chainTargetPosition - chainMoveDirection * headSpriteSize;
        UpdateChainSprites();
    }

    private void Update()
    {
        switch (state)
        {
            case EState.Delay:
                chainMoveStartTimer += Time.deltaTime;
                if (chainMoveStartTimer >= chainMoveStartDelay)
                {
                    state = EState.Moving;
                }
                break;
            case EState.Moving:
                MoveChainHead();
                UpdateChainSprites();
                break;
        }
    }

    private void MoveChainHead()
    {
        Vector2 chainHeadPosition = (Vector2)chainHead[0].position;
        Vector2 remainToStop = chainStopPosition - chainHeadPosition;
        float remainDistance = remainToStop.magnitude;
        float moveDistance = chainMoveSpeed * Time.deltaTime;

        Vector2 moveAmount;
        bool willReachStop;
        // The last step snaps exactly onto the stop point instead of overshooting; at speed 30 and
        // 60 fps, each frame moves 0.5.
        if (moveDistance >= remainDistance)
        {
            moveAmount = remainToStop;
            willReachStop = true;
        }
        else
        {
            moveAmount = remainToStop.normalized * moveDistance;
            willReachStop = false;
        }

        // Every head moves by the offset computed for head 0, so the heads keep their spacing.
        foreach (var head in chainHead)
        {
            head.position += (Vector3)moveAmount;
        }

        if (willReachStop)
        {
            state = EState.Done;
            OnChainArrived();
        }
    }
    private void OnChainArrived()
    {
        // Near-zero power skips the shake entirely.
        if (GameCamera.Instance != null && chainCameraShakePower > 0.001f)
        {
            // The shake points along the travel direction, with size end power times given power:
            // 0.5 × 1 = 0.5 by default.
            GameCamera.Instance.targetTracker.CreateCameraShaking(
                chainStopPosition,
                EShakeCameraType.Impact,
                chainMoveDirection * chainMoveEndCameraShakePower * chainCameraShakePower,
                0.4f, 
                1f
            );
        }

        // Only animators that have finished are disabled; ones still playing keep running.
        var animators = GetComponentsInChildren<SimpleAnimator2D>();

        foreach(var animator in animators)
        {
            if (animator.IsAnimationEnded)
            {
                animator.enabled = false;
            }
        }

        // Disabling stops Update, which keeps the chain in Done; Initialize enables it again.
        enabled = false;
    }

    private void UpdateChainSprites()
    {
        // Only the y of each sprite size changes, set to the distance from this object's origin to
        // head 0.
        float size = (((Vector2)chainHead[0].position) - (Vector2)transform.position).magnitude;
        foreach (var sr in chainSpriteRenderers)
        {
            sr.size = new Vector2(sr.size.x, size);
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position + Vector3.up * headSpriteSize, 0.3f);
    }
}
