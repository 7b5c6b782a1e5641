/*
 * Drives a melee boss through randomly ordered attack patterns once an enemy is found. With no
 * pattern active, an interval timer scaled by bonus attack speed draws the next pattern from a
 * refillable bag. The switch then runs that pattern every frame until currentPatternCommand
 * returns to -1, which happens at once, in a fast-move completion callback, or through a cancel
 * timer. Each pattern also sets currentMovementType, and the final switch turns that into stopping
 * or walking toward the target.
 */
using UnityEngine;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_SamuraiDemon : UnitAI_NewBasic
{
    private Unit_SamuraiDemon samuraiDemon;

    [Header("Samurai Demon")]
    public Timer patternIntervalTimer = new Timer(2f);
    public List<int> patterns = new List<int>();
    /// <summary>
    /// -1 means no pattern is running, and 0 to 4 select a case in the switch below. Lambdas passed
    /// to FastMove also write this field, so it can change after the frame that started the move.
    /// </summary>
    private int currentPatternCommand = -1;
    private EApproachMovementType currentMovementType;

    [Header("Fast Move")]
    public Timer fastMoveCancelTimer = new Timer(0.75f);
    public bool canFastMove = false;


    [Header("Combo Attack")]
    public float comboAttackTryFastMoveDistance = 1f;
    public float comboAttackBestDistance = 2f;
    public Timer comboAttackFastMoveCheckTimer = new Timer(0.25f);

    [Header("Stinger")]
    public float stingerBestDistance = 6f;
    public float stingerMinDistance = 3f;
    public Timer stingerFastMoveCheckTimer = new Timer(0.15f);
    public Timer stingerPatternCancelTimer = new Timer(2f);


    [Header("Jump Swing")]
    public float jumpSwingBestDistance = 5f;
    public Timer jumpSwingFastMoveCheckTimer = new Timer(0.25f);
    public Timer jumpSwingPatternCancelTimer = new Timer(2f);


    protected override void Awake()
    {
        base.Awake();
        samuraiDemon = GetComponent<Unit_SamuraiDemon>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // Nothing below runs during an attack or a jump, so pattern timers and movement commands
        // do not advance then.
        if (samuraiDemon.IsAttacking == true)
            return;

        if(samuraiDemon.IsJumping == true)
            return;


        Vector2 toTarget = CurrentTarget.transform.position - transform.position;

        if(currentPatternCommand == -1)
        {
            // Example: a bonus attack speed of 50 gives (100 + 50) / 100 = 1.5, so the 2-second
            // interval elapses after about 1.33 seconds of real time.
            float bonusSpeedMultiplier = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

            if(patternIntervalTimer.Update(Time.deltaTime * bonusSpeedMultiplier))
            {
                // The bag holds six entries with the combo pattern listed twice. A full cycle
                // therefore runs combo twice and each other pattern once before the bag refills.
                if(patterns.Count == 0)
                {
                    patterns.Add(0);
                    patterns.Add(0);
                    patterns.Add(1);
                    patterns.Add(2);
                    patterns.Add(3);
                    patterns.Add(4);
                }

                // List.Remove deletes only the first matching entry, so drawing 0 removes just one
                // of the two combo entries.
                currentPatternCommand = patterns.GetRandom();
                patterns.Remove(currentPatternCommand);

                comboAttackFastMoveCheckTimer.Ratio = 0f;
                stingerPatternCancelTimer.Ratio = 0f;
                jumpSwingPatternCancelTimer.Ratio = 0f;
                fastMoveCancelTimer.Ratio = 0f;
            }
        }


        switch(currentPatternCommand)
        {
            // Combo: when the target is beyond comboAttackTryFastMoveDistance, the boss walks
            // closer. Each time the check timer fires, it tries to fast-move to
            // comboAttackBestDistance from the target and attacks on arrival. Within that distance
            // it attacks on the spot.
            case 0: //콤보 베기
                if (samuraiDemon.IsMoving == false)
                {
                    // Squared lengths are compared to avoid a square root. With the default of 1,
                    // any target more than one unit away starts the fast-move approach.
                    if (toTarget.sqrMagnitude > (comboAttackTryFastMoveDistance * comboAttackTryFastMoveDistance))
                    {
                        if (comboAttackFastMoveCheckTimer.Update(Time.deltaTime) == true)
                        {
                            Vector2 fastMoveDestination;
                            float distanceDelta;
                            if (samuraiDemon.CanMeleeAttackFastMove(CurrentTarget.transform.position, comboAttackBestDistance, 0f, out fastMoveDestination, out distanceDelta) == true)
                            {
                                samuraiDemon.FastMove(fastMoveDestination, () =>
                                {
                                    // The target can disappear during the fast move. In that case
                                    // the attack is skipped, but the pattern is still cleared.
                                    if (CurrentTarget != null)
                                        samuraiDemon.ComboAttack(CurrentTarget.transform);

                                    currentPatternCommand = -1;
                                });

                                comboAttackFastMoveCheckTimer.Ratio = 0f;
                                currentMovementType = EApproachMovementType.None;
                            }
                        }
                        else
                            currentMovementType = EApproachMovementType.Closer;
                    }
                    else
                    {
                        samuraiDemon.ComboAttack(CurrentTarget.transform);
                        currentPatternCommand = -1;
                        currentMovementType = EApproachMovementType.None;
                    }
                }
                else
                {
                    // While a fast move is running, the cancel timer ends it once its period is
                    // up. This branch leaves currentPatternCommand at 0, so the pattern carries on
                    // unless the completion callback clears it.
                    if (fastMoveCancelTimer.Update(Time.deltaTime) == true)
                    {
                        samuraiDemon.EndFastMove(true);
                    }
                }
                break;


            // Both lightning patterns fire and finish in a single frame, so the next draw waits
            // only on the interval timer.
            case 1: //아래 구덩이에 번개
                samuraiDemon.ManyLightningAttack();
                currentMovementType = EApproachMovementType.None;
                currentPatternCommand = -1;
                break;

            case 2: //큰 번개 외각
                samuraiDemon.BigLightningAttack(CurrentTarget.transform);
                currentMovementType = EApproachMovementType.None;
                currentPatternCommand = -1;
                break;


            case 3: //스팅어
                // Stinger: if the pattern lasts past its cancel timer, any fast move is ended and
                // the pattern falls back to combo (0) instead of ending.
                if(stingerPatternCancelTimer.Update(Time.deltaTime) == true)
                {
                    samuraiDemon.EndFastMove(true);
                    currentPatternCommand = 0;
                }
                else
                {
                    if (samuraiDemon.IsMoving == false)
                    {
                        if (comboAttackFastMoveCheckTimer.Update(Time.deltaTime) == true)
                        {
                            Vector2 fastMoveDestination;
                            float distanceDelta;
                            // There is no distance gate here, so a fast move is always attempted.
                            // It targets a point stingerBestDistance from the target, passing
                            // stingerMinDistance as the minimum, and the stinger fires on arrival.
                            if (samuraiDemon.CanMeleeAttackFastMove(CurrentTarget.transform.position, stingerBestDistance, stingerMinDistance, out fastMoveDestination, out distanceDelta) == true)
                            {
                                samuraiDemon.FastMove(fastMoveDestination, () =>
                                {
                                    if (CurrentTarget != null)
                                        samuraiDemon.StingerAttack(CurrentTarget.transform);

                                    currentPatternCommand = -1;
                                });

                                comboAttackFastMoveCheckTimer.Ratio = 0f;
                                currentMovementType = EApproachMovementType.None;
                            }
                        }
                        else
                            currentMovementType = EApproachMovementType.Closer;
                    }
                    else
                    {
                        // A fast move that outlasts fastMoveCancelTimer ends the pattern outright.
                        // The pattern-level timeout above, by contrast, switches to combo.
                        if (fastMoveCancelTimer.Update(Time.deltaTime) == true)
                        {
                            samuraiDemon.EndFastMove(true);
                            currentPatternCommand = -1;
                        }
                    }
                }

                break;

            case 4: //뛰어 베기
                if(samuraiDemon.IsJumping == false)
                {
                    // Jump swing uses the same timeout rule as stinger: after
                    // jumpSwingPatternCancelTimer, the pattern falls back to combo.
                    if(jumpSwingPatternCancelTimer.Update(Time.deltaTime) == true)
                    {
                        samuraiDemon.EndFastMove(true);
                        currentPatternCommand = 0;
                    }
                    else
                    {
                        if (samuraiDemon.IsMoving == false)
                        {
                            // Beyond jumpSwingBestDistance (5 by default), the boss first
                            // fast-moves to that distance. Within it, the boss jump-swings from
                            // where it stands.
                            if (toTarget.sqrMagnitude > (jumpSwingBestDistance * jumpSwingBestDistance))
                            {
                                if (jumpSwingFastMoveCheckTimer.Update(Time.deltaTime) == true)
                                {
                                    Vector2 fastMoveDestination;
                                    float distanceDelta;
                                    if (samuraiDemon.CanMeleeAttackFastMove(CurrentTarget.transform.position, jumpSwingBestDistance, 0f, out fastMoveDestination, out distanceDelta) == true)
                                    {
                                        samuraiDemon.FastMove(fastMoveDestination, () =>
                                        {
                                            if (CurrentTarget != null)
                                                samuraiDemon.JumpSwing(CurrentTarget.transform);

                                            currentPatternCommand = -1;
                                        });

                                        jumpSwingFastMoveCheckTimer.Ratio = 0f;
                                        currentMovementType = EApproachMovementType.None;
                                    }
                                }
                                else
                                    currentMovementType = EApproachMovementType.Closer;
                            }
                            else
                            {
                                samuraiDemon.JumpSwing(CurrentTarget.transform);
                                currentPatternCommand = -1;
                                currentMovementType = EApproachMovementType.None;
                            }
                        }
                        else
                        {
                            if (fastMoveCancelTimer.Update(Time.deltaTime) == true)
                            {
                                samuraiDemon.EndFastMove(true);
                                currentPatternCommand = -1;
                            }
                        }
                    }
                }

                break;
        }


        // With no active pattern, this switch keeps applying the last movement type. Closer
        // follows path nodes, moving on to the next node once within 0.5 units, and walks straight
        // at the target when no path is available.
        switch (currentMovementType)
        {
            default:
                break;
            case EApproachMovementType.None:
                Avatar.Stop();
                break;
            case EApproachMovementType.Farther:
                Avatar.Move(-toTarget);
                break;
            case EApproachMovementType.Closer:
                if (IsPathAvailable == true)
                {
                    Vector2 dir = (Vector2)CurrentPathNode - (Vector2)transform.position;

                    if (dir.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                    }
                    else
                    {
                        Avatar.Move(dir);
                    }
                }
                else
                {
                    Avatar.Move(toTarget);
                }
                break;
        }
    }
}
