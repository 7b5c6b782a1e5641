using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The samurai demon's sword arm, a child with its own animator. The body tells it which clip to
/// play and where to aim; the arm's animation frames call back into the body through OnSendBody
/// (one message per event name, e.g. "BeginAttackAnimation" or "CreateAttackCombo").
/// </summary>
public class SamuraiDemonArm : MonoBehaviour
{
    [Header("Animation")]
    public Animator2D_Basic animator;

    /// <summary>
    /// Clips the body may ask for; each can be entered from idle or from any other clip, and
    /// returns to idle when it ends.
    /// </summary>
    public string[] clipNames =
    {
        "ComboAttack", "ComboAttack_Last",
        "CallBigLightning", "CallBigLightning_End",
        "CallManyLightning", "CallManyLightning_End",
        "Stinger", "Stinger_End",
        "JumpAttack_Begin", "JumpAttack_Swing",
        "Die",
    };

    /// <summary>
    /// Turned by Aim; -90 degrees hangs the sword straight down.
    /// </summary>
    [Header("Aim")]
    public Transform aimPivot;

    [Header("Points")]
    public Transform swingPoint;
    public Transform[] bulletFirePoints = new Transform[0];

    [Header("Weapon")]
    public GameObject[] weaponObjects = new GameObject[0];

    /// <summary>
    /// Messages for the body, raised on every peer.
    /// </summary>
    public event Action<string> OnSendBody;

    public string CurrentClip { get; private set; }
    public float AimedAngle { get; private set; } = -90f;
    public bool IsWeaponStopped { get; private set; }

    private string requestedClip;

    void Start()
    {
        if (!animator)
        {
            return;
        }

        List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>();
        List<string> fromStates = new List<string> { Animator2D_Basic.EntryStateName };
        fromStates.AddRange(clipNames);

        foreach (string clip in clipNames)
        {
            string targetClip = clip;
            foreach (string from in fromStates)
            {
                transitions.Add(new FSMTransitionMetadata(from, targetClip, new FSMTransitionCriteria(() => ConsumeRequest(targetClip)), false));
            }

            transitions.Add(new FSMTransitionMetadata(targetClip, Animator2D_Basic.EntryStateName, new FSMTransitionCriteria(() => true), true));
        }

        animator.SetTransition(transitions);
    }

    private bool ConsumeRequest(string clip)
    {
        if (requestedClip != clip)
        {
            return false;
        }

        requestedClip = null;
        return true;
    }

    public void PlayAnimation(string clipName)
    {
        CurrentClip = clipName;
        requestedClip = clipName;
    }

    /// <summary>
    /// Points the arm at angle degrees (0 to the right, -90 down).
    /// </summary>
    public void Aim(float angle)
    {
        AimedAngle = angle;
        Transform pivot = aimPivot ? aimPivot : transform;
        pivot.localEulerAngles = new Vector3(0f, 0f, angle + 90f);
    }

    public Vector3 GetSwingPointPosition()
    {
        return swingPoint ? swingPoint.position : transform.position;
    }

    public Vector3[] GetBulletFirePoints()
    {
        List<Vector3> points = new List<Vector3>(bulletFirePoints.Length);
        foreach (Transform point in bulletFirePoints)
        {
            if (point)
            {
                points.Add(point.position);
            }
        }

        if (points.Count == 0)
        {
            points.Add(GetSwingPointPosition());
        }

        return points.ToArray();
    }

    /// <summary>
    /// Puts the sword away for good (the demon has fallen).
    /// </summary>
    public void StopWeapon()
    {
        IsWeaponStopped = true;
        foreach (GameObject weapon in weaponObjects)
        {
            if (weapon)
            {
                weapon.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Server side of a cancel: a clip still waiting to start is dropped.
    /// </summary>
    public void CancelCurrentAction_Server()
    {
        requestedClip = null;
    }

    /// <summary>
    /// Every peer: the arm returns to idle.
    /// </summary>
    public void CancelCurrentAction_Client()
    {
        requestedClip = null;
        CurrentClip = null;
        if (animator)
        {
            animator.SetEntryState();
        }
    }

    private void SendBody(string message)
    {
        OnSendBody?.Invoke(message);
    }

    #region Animator Events

    [AnimatorEvent] public void BeginAttackAnimation() => SendBody("BeginAttackAnimation");
    [AnimatorEvent] public void EndAttackAnimation() => SendBody("EndAttackAnimation");
    [AnimatorEvent] public void TurnOnAim() => SendBody("TurnOnAim");
    [AnimatorEvent] public void TurnOffAim() => SendBody("TurnOffAim");
    [AnimatorEvent] public void ForceAim() => SendBody("ForceAim");
    [AnimatorEvent] public void CreateAttackCombo() => SendBody("CreateAttackCombo");
    [AnimatorEvent] public void CreateAttackCombo2() => SendBody("CreateAttackCombo2");
    [AnimatorEvent] public void CreateAttackComboLast() => SendBody("CreateAttackComboLast");
    [AnimatorEvent] public void CreateAttackComboWarning() => SendBody("CreateAttackComboWarning");
    [AnimatorEvent] public void CreateGrabWarning() => SendBody("CreateGrabWarning");
    [AnimatorEvent] public void CheckComboAttackDistance() => SendBody("CheckComboAttackDistance");
    [AnimatorEvent] public void CheckPullTarget() => SendBody("CheckPullTarget");
    [AnimatorEvent] public void CreateBigLightningWarning() => SendBody("CreateBigLightningWarning");
    [AnimatorEvent] public void CreateBigLightning() => SendBody("CreateBigLightning");
    [AnimatorEvent] public void CreateManyLightning() => SendBody("CreateManyLightning");
    [AnimatorEvent] public void CreateAttackStinger() => SendBody("CreateAttackStinger");
    [AnimatorEvent] public void CreateStingerWarning() => SendBody("CreateStingerWarning");
    [AnimatorEvent] public void JumpSwingWait() => SendBody("JumpSwingWait");
    [AnimatorEvent] public void CreateAttackJumpSwing() => SendBody("CreateAttackJumpSwing");
    [AnimatorEvent] public void EndSwing() => SendBody("EndSwing");

    #endregion
}
