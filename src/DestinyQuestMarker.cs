/*
 * Keeps a quest marker over a quest-giving unit and, when that unit is off screen and more than
 * MarkerRadius from the camera's observer, pins the marker to a ring of that radius around the
 * observer, pointing toward the unit. Initialize must run first, since it sets the unit, quest and
 * height and looks up the player's QuestController. Each LateUpdate then removes the marker once
 * the unit or quest is gone or the player has accepted any quest in the chain. Otherwise it picks
 * a target and moves toward it. Every live marker registers in a shared static list so other code
 * can ask whether any marker is on the ring.
 */
using System.Collections.Generic;
using UnityEngine;

public class DestinyQuestMarker : MonoBehaviour
{
    /// <summary>
    /// Ring radius in world units, measured in the x/y plane from the observer; the ring target
    /// also drops by the marker's height on y.
    /// </summary>
    public const float MarkerRadius = 3f;
    public const float LerpSpeed = 10f;
    /// <summary>
    /// Once a catching-up marker is within this distance of its ring target it snaps to the target
    /// every frame from then on.
    /// </summary>
    public const float RingAttachThreshold = 0.05f;
    public const float RingCatchUpSpeed = 6f;
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; the Unity bool check in HasAnyMarkerOnRing still
    /// skips entries whose objects are destroyed but not yet removed.
    /// </summary>
    private static readonly List<DestinyQuestMarker> markers = new List<DestinyQuestMarker>();

    public static bool HasAnyMarkerOnRing
    {
        get
        {
            foreach (var m in markers)
                if (m && m.onRing) return true;
            return false;
        }
    }

    private bool onRing;

    /// <summary>
    /// True after catch-up has finished while the target stays on the ring; any frame with the
    /// target off the ring clears it, so the next ring entry starts a new catch-up.
    /// </summary>
    private bool attachedToRing;

    private Vector3 prevObserverPos;

    /// <summary>
    /// False until a frame has recorded an observer position, so the first frame, or the first
    /// after losing the observer, reports an observer speed of zero instead of a jump.
    /// </summary>
    private bool hasPrevObserverPos;
    public UnitAI_NewBasic unit;
    public float height;
    public DestinyQuestEntity quest;
    public TopdownActorRenderingMetadata topdownActor;
    QuestController playerQuest;

    void Awake() => markers.Add(this);
    void OnDestroy() => markers.Remove(this);
    void LateUpdate()
    {
        // unit 또는 questEntity의 유효성 체크
        if (!unit || !quest)
        {
            // The marker destroys itself instead of waiting for an owner, so a unit or quest going
            // away is enough to remove it.
            Destroy(gameObject);
            return;
        }

        // Hides the marker body while the unit has a talking avatar and shows it again afterwards;
        // the enabled checks only write the flag when it actually changes.
        if (unit.CurrentTalkingAvatar)
        {
            if (topdownActor.bodyRenderer.enabled)
                topdownActor.bodyRenderer.enabled = false;
        }
        else
        {
            if (!topdownActor.bodyRenderer.enabled)
                topdownActor.bodyRenderer.enabled = true;
        }

        if (playerQuest)
        {
            var isAcceptingThis = false;
            var checkQuest = quest;
            // Walks the nextQuest chain so accepting any later step also removes the marker, e.g.
            // quest A → B → C with the player doing C destroys a marker placed for A.
            while (checkQuest)
            {
                if (playerQuest.IsDoingQuest(checkQuest.id))
                {
                    isAcceptingThis = true;
                    break;
                }

                checkQuest = checkQuest.nextQuest;
            }

            if (isAcceptingThis)
            {
                Destroy(gameObject);
                return;
            }
        }

        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            Vector3 observerPos = GameCamera.Instance.Observer.transform.position;
            Vector3 unitPos = unit.transform.position;

            // On-screen test against the orthographic view rectangle centred on the camera, whose
            // half-height is orthographicSize and half-width is that times aspect; depth is
            // ignored.
            float halfH = GameCamera.Instance.Camera.orthographicSize;
            float halfW = halfH * GameCamera.Instance.Camera.aspect;
            var camPos = GameCamera.Instance.transform.position;
            bool isVisibleOnScreen =
                Mathf.Abs(unitPos.x - camPos.x) <= halfW && Mathf.Abs(unitPos.y - camPos.y) <= halfH;

            Vector3 target = unitPos;
            onRing = false;
            if (!isVisibleOnScreen)
            {
                Vector2 dir2D = new Vector2(unitPos.x - observerPos.x, unitPos.y - observerPos.y);
                float dist = dir2D.magnitude;
                // An off-screen unit within the radius keeps the unit's own position as the
                // target, so the marker only goes to the ring when the unit is beyond it.
                if (dist > MarkerRadius)
                {
                    Vector2 dirNorm = dir2D / dist;
                    target = new Vector3(
                        observerPos.x + dirNorm.x * MarkerRadius,
                        observerPos.y + dirNorm.y * MarkerRadius - height,
                        unitPos.z);
                    onRing = true;
                }
            }

            float dt = Time.deltaTime;
            // Observer speed in units per second from its movement since the last frame; it is
            // zero on the first frame and when deltaTime is zero, which avoids dividing by zero.
            float observerSpeed = (hasPrevObserverPos && dt > 0f)
                ? (observerPos - prevObserverPos).magnitude / dt
                : 0f;

            if (onRing)
            {
                // Once attached, the marker takes the target directly, so it moves rigidly with
                // the observer rather than trailing behind.
                if (attachedToRing)
                {
                    // 이미 링에 달라붙어있는 상태 → 관찰자 이동을 그대로 따라감
                    transform.position = target;
                }
                else
                {
                    // Catch-up 단계: 일반 Lerp에 관찰자 속력을 더한 MoveTowards로 추격
                    // (관찰자 속력이 추가되므로 멀어지지 않고 곧 따라잡음)
                    float distToTarget = Vector3.Distance(transform.position, target);
                    // Example: 2 units from the target with the observer moving at 5 u/s gives
                    // max(10·2, 5+6) = 20 u/s; near the target the observer-speed term takes over,
                    // so the gap keeps shrinking even while the observer runs.
                    float speed = Mathf.Max(LerpSpeed * distToTarget, observerSpeed + RingCatchUpSpeed);
                    transform.position = Vector3.MoveTowards(transform.position, target, speed * dt);
                    if ((transform.position - target).sqrMagnitude <= RingAttachThreshold * RingAttachThreshold)
                    {
                        attachedToRing = true;
                    }
                }
            }
            else
            {
                attachedToRing = false;
                // Eases toward the unit by a fraction LerpSpeed·dt of the remaining gap each
                // frame; Lerp clamps the factor at 1, so a frame of 0.1 s or longer lands exactly
                // on the target.
                transform.position = Vector3.Lerp(
                    transform.position,
                    target,
                    LerpSpeed * dt);
            }

            prevObserverPos = observerPos;
            hasPrevObserverPos = true;
        }
        else
        {
            // Without a camera observer there is no ring, so the marker sits on the unit and all
            // ring and speed state is cleared for when the observer returns.
            onRing = false;
            attachedToRing = false;
            hasPrevObserverPos = false;
            transform.position = unit.transform.position;
        }
    }

    /// <summary>
    /// Needs topdownActor already assigned, because its YPos is set to the height here; the
    /// QuestController lookup happens only once, so the removal-on-accept check is skipped if no
    /// observer exists at this time.
    /// </summary>
    public void Initialize(UnitAI_NewBasic unit, float height, DestinyQuestEntity quest)
    {
        this.unit = unit;
        this.height = height;
        this.quest = quest;
        this.topdownActor.YPos = height;

        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            playerQuest = GameCamera.Instance.Observer.GetComponent<QuestController>();
        }
    }
}
