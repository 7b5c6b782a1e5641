/*
 * Plays a switch-driven creature sequence: Update turns switches into one-way flags, and those
 * flags drive identical transition tables on a lit and an unlit animator. The grab flags latch
 * strictly in order, grab then swing then eat, and each is checked only after the one before it. A
 * separate move switch starts a curve-driven path measured from the position at that moment, and
 * the end switch leads from IDLE_DARK to END. Animation events toggle a sliding shadow offset,
 * shake the camera and set switches that other switch-driven code can read.
 */
using UnityEngine;

public class ScenarioQliphothRabbit : MonoBehaviour
{
    public Animator2D_Basic animator;
    public Animator2D_Basic animator_Unlit;
    public Transform shadowTransform;

    [Header("Grab")]
    public string grabSwitchName = "QLIPHOTH_GRAB";
    public string grabSwingSwitchName = "QLIPHOTH_SWING";
    public string grabEatSwitchName = "QLIPHOTH_EAT";
    public string grabAskardSwitchName = "ASKARD_ALPHA_ZERO";
    public string eatPlayerSwitchName = "QLIPHOTH_EAT_PLAYER";

    [Header("Move")]
    public string moveSwitchName = "QLIPHOTH_MOVE";
    public AnimationCurve moveCurve_x = new AnimationCurve();
    public AnimationCurve moveCurve_y = new AnimationCurve();
    private Vector3 startPosition = Vector3.zero;

    [Header("End")]
    public string endSwitchName = "QLIPHOTH_END";

    private bool isGrab;
    private bool isGrabSwing;
    private bool isGrabEat;
    private float moveTime;
    private bool isMoving;
    private bool isEnd;
    private float shadowMoveSpeed = 1;
    private float shadowOffset = 0.45f;
    private float shadowOffset2 = 0.185f;
    private bool enableShadowOffset;
    private int shadowOffsetIndex;

    private void Start()
    {
        {
            var metadatas = new System.Collections.Generic.List<FSMTransitionMetadata>();
            metadatas.Add(new FSMTransitionMetadata("IDLE", "GRAB_PHASE1", new FSMTransitionCriteria(() => isGrab)));
            metadatas.Add(new FSMTransitionMetadata("GRAB_PHASE1", "GRAB_PHASE2", new FSMTransitionCriteria(() => isGrabSwing)));
            // GRAB_PHASE2 to GRAB_PHASE3 and GRAB_EAT to IDLE_DARK have constant-true criteria, so
            // no switch holds them; both pass the extra true argument.
            metadatas.Add(new FSMTransitionMetadata("GRAB_PHASE2", "GRAB_PHASE3", new FSMTransitionCriteria(() => true), true));
            metadatas.Add(new FSMTransitionMetadata("GRAB_PHASE3", "GRAB_EAT", new FSMTransitionCriteria(() => isGrabEat)));
            metadatas.Add(new FSMTransitionMetadata("GRAB_EAT", "IDLE_DARK", new FSMTransitionCriteria(() => true), true));
            metadatas.Add(new FSMTransitionMetadata("IDLE_DARK", "END", new FSMTransitionCriteria(() => isEnd)));
            // The same list goes to both animators so the lit and unlit sprites follow the same
            // states.
            animator.SetTransition(metadatas);
            animator_Unlit.SetTransition(metadatas);
        }   
    }

    private void Update()
    {
        // Flags are latched: once set they are never cleared, even if the switch later turns off.
        if (!isGrab)
        {
            if (SwitchManager.GetSwitch(grabSwitchName))
            {
                isGrab = true;
            }
        }
        else if (!isGrabSwing)
        {
            if (SwitchManager.GetSwitch(grabSwingSwitchName))
            {
                isGrabSwing = true;
            }
        }
        else if (!isGrabEat && SwitchManager.GetSwitch(grabEatSwitchName))
        {
            isGrabEat = true;
        }

        // Movement is independent of the grab chain and can start at any point.
        if (!isMoving)
        {
            if (SwitchManager.GetSwitch(moveSwitchName))
            {
                isMoving = true;
                moveTime = Time.time;
                startPosition = transform.position;
            }
        }
        else
        {
            // Curves are evaluated in seconds since the move switch was seen, as offsets from
            // startPosition; a value of 2 on the x curve at t = 1 puts the creature 2 units right
            // of its start.
            var time = Time.time - moveTime;
            Vector3 movePoint = new Vector3(
                moveCurve_x.Evaluate(time),
                moveCurve_y.Evaluate(time));
            transform.position = startPosition + movePoint;
        }

        if (!isEnd)
        {
            if (SwitchManager.GetSwitch(endSwitchName))
            {
                isEnd = true;
            }
        }

        if (shadowTransform != null)
        {
            if (enableShadowOffset)
            {
                float targetOffset = shadowOffsetIndex == 0 ? shadowOffset : shadowOffset2;
                // The shadow only moves right, at 1 unit per second, until it is within 0.05 of
                // the target; from 0 to 0.45 takes about 0.4 s, and switching to the smaller 0.185
                // offset leaves it where it is.
                if (targetOffset - shadowTransform.localPosition.x > 0.05f)
                {
                    Vector3 velocity = Vector3.right * shadowMoveSpeed;
                    shadowTransform.localPosition += velocity * Time.deltaTime;
                }
            }
            else if (shadowTransform.localPosition.x > 0.05f)
            {
                Vector3 velocity = Vector3.left * shadowMoveSpeed;
                shadowTransform.localPosition += velocity * Time.deltaTime;
            }
        }
    }

    [AnimatorEvent]
    public void OnShadowOffset()
    {
        enableShadowOffset = true;
        shadowOffsetIndex = 0;
    }

    [AnimatorEvent]
    public void OnShadowOffset2()
    {
        enableShadowOffset = true;
        shadowOffsetIndex = 1;
    }

    [AnimatorEvent]
    public void OnShadowOffsetEnd()
    {
        enableShadowOffset = false;
    }

    [AnimatorEvent]
    public void ShakeCamera()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 0.4f, 0.4f);
    }

    [AnimatorEvent]
    public void GrabAskard()
    {
        // Animation events write switches back, which lets switch-driven scripts react to this
        // moment of the animation.
        SwitchManager.SetSwitch(grabAskardSwitchName, true);
    }

    [AnimatorEvent]
    public void EatPlayer()
    {
        SwitchManager.SetSwitch(eatPlayerSwitchName, true);
    }
}
