/*
 * Plays a mouse slash effect whose motion runs in three phases triggered by animator events. The
 * first JumpUp starts a decelerating leftward rise. CreateAttackFx spawns the hit effect at the
 * stored target, teleports the mouse and starts a slower slide. The second JumpUp leaves at
 * constant speed. Update applies the current move: horizontal speed moves the transform left, and
 * vertical speed raises the actor's drawn height. A request flag chooses the normal ending, which
 * destroys the object on exit, or the dramatic one, which reaches END_LOOP with no transition out.
 */
using System.Collections.Generic;
using UnityEngine;

public class QQBossMouseSlash : MonoBehaviour
{
  public bool isDramaticDieObj;
  public Animator2D_Basic mouseAnimator;
  public TopdownActorRenderingMetadata topdownActor;
  private Vector2 targetPosition = Vector2.zero;

  private Vector2 startVelocity = Vector2.zero;
  public LocalizedString speechBubbleName = new LocalizedString();
  public LocalizedString speechBubbleText = new LocalizedString();
  public bool attackRequest;
  [Header("Phase 1 - Appear (first JumpUp)")]
  [Tooltip("왼쪽으로 이동하는 초기 속도 (0으로 감속)")]
  public float appearXSpeed = 1.5f;
  [Tooltip("위로 이동하는 초기 속도 (0으로 감속)")]
  public float appearYSpeed = 0.75f;
  [Tooltip("초기 속도에서 0까지 감속하는 시간")]
  public float appearDuration = 0.35f;
  [Header("Phase 2 - After AttackFx")]
  [Tooltip("왼쪽으로 이동하는 초기 속도 (0으로 감속, Y 이동 없음)")]
  public float postFxXSpeed = 0.6f;
  [Tooltip("초기 속도에서 0까지 감속하는 시간 (Phase1보다 길게 = 더 천천히 멈춤)")]
  public float postFxDuration = 0.7f;
  [Header("Phase 3 - Exit (second JumpUp)")]
  [Tooltip("왼쪽 등속 이동 (멈추지 않음)")]
  public float exitXSpeed = 2.5f;
  [Tooltip("위쪽 등속 이동 (멈추지 않음, X와 1:1이면 대각선)")]
  public float exitYSpeed = 2.5f;
  [Header("Teleport")]
  public float teleportDistance = 3f;
  public float teleportAngle;
  [Header("Attack Fx")]
  public GameObject attackFxPrefab;

  private void Start()
  {
    // Falls back to components on this object when the inspector references are empty.
    if (!topdownActor)
    {
      topdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }
    if (!mouseAnimator && topdownActor)
    {
      mouseAnimator = topdownActor.animator;
    }

    List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
    {
      new("IDLE", "IDLE_LOOP", new FSMTransitionCriteria(() => true), true),
      new("IDLE_LOOP", "ATTACK", new FSMTransitionCriteria(() => attackRequest && !isDramaticDieObj)),
      new("IDLE_LOOP", "ATTACK_DRAMATIC_DIE", new FSMTransitionCriteria(() => attackRequest && isDramaticDieObj)),
      new("ATTACK", "EXIT", new FSMTransitionCriteria(() => true), true),
      new("ATTACK_DRAMATIC_DIE", "END_LOOP", new FSMTransitionCriteria(() => true), true)
    };

    mouseAnimator.SetTransition(transitions);
    mouseAnimator.onExit += () =>
    {
      Destroy(gameObject);
    };

    // Only the normal variant speaks, for 0.75 s.
    if (!isDramaticDieObj)
    {
      UI_SpeechBubble speechBubble = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
      speechBubble.Initialize(topdownActor.YPos + topdownActor.size.y,
        speechBubbleName.ToString(), speechBubbleText.ToString(), 0.75f, true, false);
    }
  }

  private bool isMoving;
  private bool decelerate;
  private float moveTimer;
  private float moveDuration;

  private void Update()
  {
    if (!isMoving || !topdownActor)
    {
      return;
    }

    // Deceleration is linear: with appear speeds (1.5, 0.75) over 0.35 s, the mouse moves at
    // (0.75, 0.375) at 0.175 s. A zero duration gives t = 1, which stops the move at once.
    float speedMul = 1f;
    if (decelerate)
    {
      float t = moveDuration > 0f ? Mathf.Clamp01(moveTimer / moveDuration) : 1f;
      speedMul = 1f - t;
    }

    float xSpeed = startVelocity.x * speedMul;
    float ySpeed = startVelocity.y * speedMul;

    transform.position += Vector3.left * xSpeed * Time.deltaTime;
    topdownActor.YPos += ySpeed * Time.deltaTime;

    moveTimer += Time.deltaTime;

    // speedMul uses the timer from before this frame's increment, so the move ends on the first
    // frame that starts at or past the duration, and that frame moves nothing. Moves without
    // deceleration never stop here.
    if (decelerate && speedMul <= 0f)
    {
      isMoving = false;
    }
  }

  public void SetTargetTransform(Transform target)
  {
    // Takes a snapshot of the position, so later target motion isn't followed.
    targetPosition = target.position;
  }

  [AnimatorEvent]
  public void JumpUp()
  {
    if (!topdownActor)
      return;

    // A jumpIdx of 0 means the appear jump; any later call is the exit jump.
    if (jumpIdx == 0)
    {
      StartMove(new Vector2(appearXSpeed, appearYSpeed), appearDuration, true);
    }
    else
    {
      StartMove(new Vector2(exitXSpeed, exitYSpeed), 0f, false);
    }
    jumpIdx++;
  }

  private int jumpIdx = 0;

  [AnimatorEvent]
  public void CreateAttackFx()
  {
    if (attackFxPrefab)
    {
      Instantiate(attackFxPrefab, targetPosition + Vector2.up * 1.375f, UnityEngine.Quaternion.identity);
    }

    GetTeleportDirection();
    transform.position += (Vector3)GetTeleportOffset();
    if (topdownActor)
    {
      // Resets the drawn height raised by the appear jump, so the mouse lands at the teleport
      // point.
      topdownActor.YPos = 0f;
    }

    StartMove(new Vector2(postFxXSpeed, 0f), postFxDuration, true);

    GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
      new Vector2(1, 1) * 0.7f, 0.5f, 1f);

    UIManager.Instance.GetElement<UI_FlashScreen>()
      .Flash(new Color(1f, 1f, 1f, 1f), 0.5f, EFlashScreenTImeType.SCALED);
  }

  private void StartMove(Vector2 velocity, float duration, bool decel)
  {
    startVelocity = velocity;
    moveDuration = duration;
    moveTimer = 0f;
    decelerate = decel;
    isMoving = true;
  }

  private void CreateCameraFollowAttackFx()
  {
    if (!attackFxPrefab)
    {
      return;
    }

    // The effect starts at the camera position, keeping this object's z, and then follows the
    // camera. A FollowTarget is added when the prefab lacks one.
    Vector3 spawnPosition = transform.position;
    if (GameCamera.Instance)
    {
      spawnPosition = GameCamera.Instance.transform.position;
      spawnPosition.z = transform.position.z;
    }

    GameObject attackFx = Instantiate(attackFxPrefab, spawnPosition, UnityEngine.Quaternion.identity);
    FollowTarget followTarget = attackFx.GetComponent<FollowTarget>();
    if (!followTarget)
    {
      followTarget = attackFx.AddComponent<FollowTarget>();
    }

    if (GameCamera.Instance)
    {
      followTarget.target = GameCamera.Instance.transform;
      followTarget.ignoreZ = true;
    }
  }

  private Vector2 GetTeleportDirection()
  {
    return BratavexUtility.GetVector2FromAngle(teleportAngle);
  }

  private Vector2 GetTeleportOffset()
  {
    return GetTeleportDirection() * teleportDistance;
  }

  private void OnDrawGizmos()
  {
    Vector3 start = transform.position;
    Vector3 end = start + (Vector3)GetTeleportOffset();

    Gizmos.color = Color.cyan;
    Gizmos.DrawLine(start, end);
    Gizmos.DrawWireSphere(start, 0.2f);
    Gizmos.color = Color.yellow;
    Gizmos.DrawWireSphere(end, 0.2f);
  }

  [AnimatorEvent]
  public void LookRight()
  {
    // Mirrors the sprite only; Update still moves the transform toward negative x.
    transform.localScale = new Vector3(-1, 1f, 1f);
  }
}
