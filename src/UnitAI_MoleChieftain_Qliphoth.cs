/*
 * Controls the Qliphoth mole chieftain while it has a target. On each tick when no server-side
 * attack is running, it picks a normal pattern whenever tryAttackTimer reports ready, carries that
 * pattern out, and then applies the chosen movement. currentNormalPattern, currentMovementType and
 * normalPatternFailTimer carry over between ticks. A double basic attack chosen far from the
 * target therefore keeps pulling the unit closer on later ticks until the attack lands or is given
 * up.
 */
using UnityEngine;
using System;

public class UnitAI_MoleChieftain_Qliphoth : UnitAI_NewBasic
{
    public enum ENormalPattern
    {
        None,
        BasicAttack_Double,
        DashAttack,
    }

    [Header("Normal Pattern")]

    public float tryAttackRange = 2f;
    public Timer tryAttackTimer = new Timer(1f);
    public ENormalPattern currentNormalPattern;
    /// <summary>
    /// Seconds spent in BasicAttack_Double without landing it. Once this passes 1 s, the pattern is
    /// dropped.
    /// </summary>
    float normalPatternFailTimer;

    Unit_MoleChieftain moleCheiftain;
    EApproachMovementType currentMovementType;

    protected override void Awake()
    {
        base.Awake();

        moleCheiftain = GetComponent<Unit_MoleChieftain>();

        // Clears every Has...Animation flag listed here on the chieftain unit; this AI itself only
        // ever calls BasicAttack_Double and DashAttack.
        moleCheiftain.HasWindmillAnimation = false;
        moleCheiftain.HasHandStompAnimation = false;
        moleCheiftain.HasBasicAttackAnimation = false;
        moleCheiftain.HasThrowDynamiteAnimation = false;
        moleCheiftain.HasDashType3AttackAnimation = false;
        moleCheiftain.HasStagePatternAnimations = false;
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // Advanced before the attacking check, so this timer keeps counting while an attack is in
        // progress.
        tryAttackTimer.AddTimer(Time.deltaTime);

        if (moleCheiftain.IsAttackingServerside == false)
        {
            Vector2 dirToTarget = CurrentTarget.transform.position - transform.position;
            float distance = dirToTarget.magnitude;

            // Normal Pattern
            {
                // Try
                if (tryAttackTimer.Update(0f) == true)
                {
                    float random = UnityEngine.Random.Range(0f, 1f);

                    // Under 3 units the double attack is forced; otherwise it is 40% double and
                    // 60% dash. Example: at distance 5 a random value of 0.25 picks
                    // BasicAttack_Double, while 0.8 picks DashAttack.
                    if (distance < 3f)
                    {
                        currentNormalPattern = ENormalPattern.BasicAttack_Double;
                    }
                    else if (random < 0.4f)
                    {
                        currentNormalPattern = ENormalPattern.BasicAttack_Double;
                    }
                    else
                    {
                        currentNormalPattern = ENormalPattern.DashAttack;
                    }
                }

                // Execute
                if (currentNormalPattern == ENormalPattern.BasicAttack_Double)
                {
                    currentMovementType = EApproachMovementType.Closer;

                    // Fires once the target is inside 6 units. A forced pick always has a distance
                    // under 3, so that attack lands on the same tick it is chosen.
                    if (distance < 6f)
                    {
                        moleCheiftain.BasicAttack_Double();

                        normalPatternFailTimer = 0f;
                        currentNormalPattern = ENormalPattern.None;
                        currentMovementType = EApproachMovementType.None;
                    }

                    // Counted on every tick spent in this branch, including the tick where a hit
                    // has just reset it. A target that stays 6 units or more away for longer than
                    // 1 s cancels the pattern and stops the unit.
                    normalPatternFailTimer += Time.deltaTime;
                    if (normalPatternFailTimer > 1f)
                    {
                        normalPatternFailTimer = 0f;
                        currentNormalPattern = ENormalPattern.None;
                        currentMovementType = EApproachMovementType.None;
                    }
                }
                else if (currentNormalPattern == ENormalPattern.DashAttack)
                {
                    // The dash fires at any distance and leaves currentMovementType unchanged.
                    moleCheiftain.DashAttack(0);

                    normalPatternFailTimer = 0f;
                    currentNormalPattern = ENormalPattern.None;
                }
            }

            // Movement
            switch (currentMovementType)
            {
                case EApproachMovementType.None:
                    Avatar.Stop();
                    break;

                case EApproachMovementType.Farther:
                    Avatar.Move(-dirToTarget);
                    break;

                case EApproachMovementType.Closer:
                    // Follows the path node by node. Within 0.5 of a node it moves on to the next
                    // node and returns, which skips Move for that tick. Without a path it heads
                    // straight at the target.
                    if (IsPathAvailable == true)
                    {
                        Vector2 dir = CurrentPathNode - transform.position;
                        if (dir.magnitude < 0.5f)
                        {
                            MoveNextPathNode();
                            return;
                        }
                        Avatar.Move(dir);
                    }
                    else
                    {
                        Avatar.Move(dirToTarget);
                    }
                    break;
            }
        }
    }

    public override bool Weaved()
    {
        return true;
    }
}
