/*
 * Controls a mini-boss that edges away from a close target between patterns. On a timer it draws a
 * jump attack, dagger throw or shadow attack from a shuffled bag, and with the enhanced mini-boss
 * bonus it also uses a windmill attack. actionCommand holds the pending pattern, or -1 for none:
 * ranged patterns set movement to Closer until in range, and the rest fire at once. While the unit
 * is attacking, readying a jump or shadow attacking, the AI does nothing and re-arms a short
 * safety interval, and a chase that outlasts the force timer becomes a shadow attack.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnitAI_PantherRogue : UnitAI_NewBasic
{
    [Header("Panther Rogue")]
    public Timer patternIntervalTimer = new Timer(2.0f);
    public float fartherDistance = 1.75f;
    public Timer patternSafeIntervalTimer = new Timer(0.2f, false, false);
    public Timer forceShadowAttackTimer = new Timer(4f);

    private Timer moveStopTimer = new Timer(1f, false, false);

    /// <summary>
    /// Bag of pattern ids; a drawn id is removed, and the bag refills once empty.
    /// </summary>
    private List<int> patterns = new List<int>();
    private int actionCommand = -1;

    [Header("Pattern : JumpAttack")]
    public float jumpAttackDistance = 2f;

    [Header("Pattern : Throw Dagger")]
    public float throwDaggerDistance = 3.5f;

    [Header("Pattern : Windmill Attack")]
    public Timer windmillAttackTimer = new Timer(4f);
    private Vector2 windmillCenterPosition = Vector2.zero;

    private Unit_PantherRogue panther = null;
    private EApproachMovementType currentMovementType = EApproachMovementType.None;

    protected override void Awake()
    {
        base.Awake();

        panther = GetComponent<Unit_PantherRogue>();

        // The windmill is always centred on the spawn position.
        windmillCenterPosition = transform.position;
        windmillAttackTimer.Ratio = Random.Range(0f, 0.5f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if (panther.IsAttacking == true || panther.IsJumpAttackReady == true || panther.IsShadowAttack == true)
        {
            // Resetting here restarts the 0.2 s safety interval from the end of each action.
            patternSafeIntervalTimer.Ratio = 0f;
            return;
        }

        float attackSpeedRatio = (100f + Avatar.GetBonusAttackSpeed()) / 100f;
        Vector2 delta = CurrentTarget.transform.position - transform.position;

        // Windmill Attack
        if (actionCommand == -1 && patternSafeIntervalTimer.Update(Time.deltaTime) == true)
        {
            // The windmill timer is checked first, and when it fires it takes this frame ahead of
            // the regular pattern timer.
            if (Avatar.HasEnhancedMiniBossBonus == true)
            {
                if (windmillAttackTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
                {
                    actionCommand = 3;
                }
            }

            if (actionCommand == -1 && patternIntervalTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
            {
                // Shadow attack appears twice, so each refill yields it in two of four draws; for
                // example, drawing 2 from {0,1,2,2} leaves {0,1,2}.
                if (patterns.Count == 0)
                {
                    patterns.Clear();
                    patterns.Add(0);
                    patterns.Add(1);
                    patterns.Add(2);
                    patterns.Add(2);
                }

                actionCommand = patterns.GetRandom();
                patterns.Remove(actionCommand);

                // Both timers restart with each new pattern, giving the chase a fresh force-shadow
                // window.
                moveStopTimer.SetTimer(0f);
                forceShadowAttackTimer.SetTimer(0f);
            }
        }

        switch (actionCommand)
        {
            case -1:
                // While idle, once the stop timer fires with the target inside fartherDistance,
                // the unit backs off. It stops at 1.5 times that distance (2.625 at the default
                // 1.75) or when the re-randomized 0.75–1.25 s timer fires.
                if (currentMovementType == EApproachMovementType.None)
                {
                    if (moveStopTimer.Update(Time.deltaTime) == true && delta.magnitude < fartherDistance)
                    {
                        currentMovementType = EApproachMovementType.Farther;
                        moveStopTimer.SetTimer(0f);
                        moveStopTimer.time = Random.Range(0.75f, 1.25f);
                    }
                }
                else
                {
                    if (delta.magnitude >= fartherDistance * 1.5f || (moveStopTimer.Update(Time.deltaTime) == true))
                    {
                        currentMovementType = EApproachMovementType.None;
                        moveStopTimer.SetTimer(0f);
                        moveStopTimer.time = Random.Range(0.75f, 1.25f);
                    }
                }
                break;

            case 0: // Jump Attack
                // The first frame starts the jump wind-up; once isJumpAttack is set, the unit
                // chases until within jumpAttackDistance.
                if (panther.isJumpAttack == false)
                {
                    panther.JumpAttackReadyStart();
                }
                else
                {
                    if (delta.magnitude <= jumpAttackDistance)
                    {
                        panther.JumpAttack(CurrentTarget);
                        actionCommand = -1;
                        currentMovementType = EApproachMovementType.None;
                    }
                    else
                    {
                        currentMovementType = EApproachMovementType.Closer;
                    }
                }
                
                break;

            case 1: // Throw Dagger
                if (delta.magnitude <= throwDaggerDistance)
                {
                    panther.ThrowDagger(CurrentTarget);
                    actionCommand = -1;
                    currentMovementType = EApproachMovementType.None;
                }
                else
                {
                    currentMovementType = EApproachMovementType.Closer;
                }                
                break;

            case 2: // Shadow Attack
                bool los = true;

                // Line of sight counts as blocked if a ray toward the target hits tile geometry
                // before reaching it.
                if (Physics2D.Raycast(
                    transform.position,
                    delta.normalized,
                    delta.magnitude,
                    CombatManager.TileLayerMask))
                {
                    los = false;
                }

                currentMovementType = EApproachMovementType.None;

                // A blocked shot restarts the pattern interval instead of attacking; either way,
                // the drawn pattern is used up.
                if (los == false)
                    patternIntervalTimer.Ratio = 0f;
                else
                    panther.ShadowAttack(CurrentTarget);

                actionCommand = -1;
                break;

            case 3: // Windmill
                panther.WindmillAttack(windmillCenterPosition);
                actionCommand = -1;
                break;
        }

        switch (currentMovementType)
        {
            case EApproachMovementType.None:
                Avatar.Stop();
                break;

            case EApproachMovementType.Farther:
                Avatar.Move(-delta);
                break;

            case EApproachMovementType.Closer:
                if (IsPathAvailable)
                {
                    Vector2 nodeDelta = (Vector2)CurrentPathNode - (Vector2)transform.position;
                    // Reaching a node within 0.5 advances the path instead of moving this frame.
                    if (nodeDelta.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                    }
                    else
                    {
                        Avatar.Move(nodeDelta);
                    }
                }
                else
                {
                    Avatar.Move(delta);
                }
                break;
        }

        // Only jump and dagger commands can still be pending here, since the other commands clear
        // actionCommand in the same frame. A chase that lasts past the 4 s force timer switches to
        // a shadow attack and ends any jump run.
        if (actionCommand > -1)
        {
            if (forceShadowAttackTimer.Update(Time.deltaTime) == true)
            {
                actionCommand = 2;
                if (panther.isJumpAttack == true)
                {
                    panther.JumpAttackRunningEnd(false);
                }
            }
        }
    }

}
