/*
 * Makes a rail piece a four-corner switch that a lever rotates. The current type opens exactly two
 * of the rail's up, down, left and right connections. An Animator2D state machine goes from IDLE
 * to the state for defaultType. Each rotate trigger then plays a *_ROTATE state that leads to the
 * next corner in the order UpLeft, UpRight, DownRight, DownLeft. RequestRotate raises the trigger
 * only when no Railcar sits on the switch, and RotateValue steps currentType through the same
 * cycle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Rail))]
public class SwitchRailPower : MonoBehaviour, IPower
{
    public Animator2D_SpriteRenderer animator2D;
    public EDefaultType defaultType;
    private EDefaultType currentType;
    private Rail rail;

    /// <summary>
    /// The lever value is ignored, so every lever call asks for one rotation.
    /// </summary>
    public void SetPowerByLever(bool value) {
        RequestRotate();
    }

    private Trigger rotateTrigger = new Trigger();
    private void Awake() => rail = GetComponent<Rail>();
    private void Start()
    {
        currentType = defaultType;
        // E.g. UpRight sets hasUpRail and hasRightRail and clears the other two.
        rail.hasUpRail = (defaultType == EDefaultType.UpLeft || defaultType == EDefaultType.UpRight);
        rail.hasDownRail = (defaultType == EDefaultType.DownLeft || defaultType == EDefaultType.DownRight);
        rail.hasLeftRail = (defaultType == EDefaultType.UpLeft || defaultType == EDefaultType.DownLeft);
        rail.hasRightRail = (defaultType == EDefaultType.UpRight || defaultType == EDefaultType.DownRight);

        // The IDLE entries read defaultType, not currentType, so they only choose the starting
        // corner. Each trigger-driven entry leads to a rotate state whose criterion is always
        // true, and that rotate state then goes on to the next corner.
        var transitionDatas = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata
            ("IDLE", "UPLEFT", new FSMTransitionCriteria(() => defaultType == EDefaultType.UpLeft), false),

            new FSMTransitionMetadata("IDLE", "UPRIGHT",
            new FSMTransitionCriteria(() => defaultType == EDefaultType.UpRight), false),

            new FSMTransitionMetadata("IDLE", "DOWNLEFT",
            new FSMTransitionCriteria(() => defaultType == EDefaultType.DownLeft), false),

            new FSMTransitionMetadata("IDLE", "DOWNRIGHT",
            new FSMTransitionCriteria(() => defaultType == EDefaultType.DownRight), false),
            
            new FSMTransitionMetadata
            ("UPLEFT", "UPLEFT_ROTATE", new FSMTransitionCriteria(rotateTrigger.IsTriggered), false),

            new FSMTransitionMetadata("UPLEFT_ROTATE", "UPRIGHT",
            new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("UPRIGHT", "UPRIGHT_ROTATE",
            new FSMTransitionCriteria(rotateTrigger.IsTriggered), false),

            new FSMTransitionMetadata("UPRIGHT_ROTATE", "DOWNRIGHT",
            new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("DOWNRIGHT", "DOWNRIGHT_ROTATE",
            new FSMTransitionCriteria(rotateTrigger.IsTriggered), false),

            new FSMTransitionMetadata("DOWNRIGHT_ROTATE", "DOWNLEFT",
            new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("DOWNLEFT", "DOWNLEFT_ROTATE",
            new FSMTransitionCriteria(rotateTrigger.IsTriggered), false),

            new FSMTransitionMetadata("DOWNLEFT_ROTATE", "UPLEFT",
            new FSMTransitionCriteria(() => true), true),
        };
        animator2D.SetTransition(transitionDatas);
    }

    private void RequestRotate()
    {
        bool cantRotate = false;
        // A 1.125-unit square cast with zero distance is in effect an overlap test on the
        // Topdown1F layer at the switch's position.
        var hits = Physics2D.BoxCastAll(transform.position, Vector2.one * 1.125f, 0, Vector2.zero, 0,
        1 << CombatManager.Topdown1FLayer);
        foreach (var hit in hits)
        {
            if (hit.transform.GetComponent<Railcar>())
            {
                cantRotate = true;
                break;
            }
        }
        if (cantRotate == false) rotateTrigger.SetValue(true);
    }

    public void RotateValue()
    {
        int index = (int)currentType + 1;
        // Wraps after the last member. E.g. DownLeft (3) + 1 = 4 equals the member count, so the
        // value goes back to UpLeft (0).
        if (index >= Enum.GetValues(typeof(EDefaultType)).Length) index = 0;
        currentType = (EDefaultType)index;
        rail.hasUpRail = (currentType == EDefaultType.UpLeft || currentType == EDefaultType.UpRight);
        rail.hasDownRail = (currentType == EDefaultType.DownLeft || currentType == EDefaultType.DownRight);
        rail.hasLeftRail = (currentType == EDefaultType.UpLeft || currentType == EDefaultType.DownLeft);
        rail.hasRightRail = (currentType == EDefaultType.UpRight || currentType == EDefaultType.DownRight);
    }

    /// <summary>
    /// The member order is the rotation order RotateValue uses and matches the animation cycle, so
    /// reordering would put the two out of step.
    /// </summary>
    public enum EDefaultType { 
        UpLeft,
        UpRight,
        DownRight,
        DownLeft,
    }
}
