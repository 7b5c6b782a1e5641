/*
 * Controls a mouse fanatic that attacks in cycles. After each attack a delay timer fills, then an
 * attack timer fills, both scaled by bonus attack speed. When both are ready it approaches until
 * within tryAttackRange and starts an attack. At that point the delay timer restarts and the
 * attack timer gets a random head start. Between attacks it stands still during the delay and
 * afterwards keeps a loose distance band around the target.
 */
using UnityEngine;

public class UnitAI_MouseFanatic : UnitAI_NewBasic
{
    public float tryAttackRange = 5f;
    public Timer tryAttackTimer = new Timer(2.5f);
    /// <summary>
    /// Filled first after each attack; the mouse stands still while it fills.
    /// </summary>
    public Timer attackDelayTimer = new Timer(1.5f, false, false);

    Unit_MouseFanatic mouse;
    EApproachMovementType currentMovementType;

    /// <summary>
    /// True only when both timers are ready, so the attack waits for the delay timer and the attack
    /// timer in turn.
    /// </summary>
    bool IsCanAttack
    {
        get
        {
            return tryAttackTimer.Check() == true &&
                attackDelayTimer.Check() == true;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        mouse = GetComponent<Unit_MouseFanatic>();

        // Random starting progress, so mice that spawn together do not all attack in step.
        tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.7f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        Vector2 dirToTarget = CurrentTarget.transform.position - transform.position;
        float distance = dirToTarget.magnitude;
        float attackSpeed = (100 + Avatar.GetBonusAttackSpeed()) / 100f;

        // Only one timer advances per tick: the delay timer until it is ready, then the attack
        // timer. With the defaults and no bonus, a fresh cycle spends 1.5 s on the delay before
        // the attack timer starts filling.
        if (IsCanAttack == false)
        {
            if (attackDelayTimer.Check() == false)
            {
                attackDelayTimer.AddTimer(Time.deltaTime * attackSpeed);
            }
            else
            {
                tryAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
            }
        }

        // Attack on
        if (IsCanAttack == true)
        {
            // With an attack ready, a retreat is cut short and an idle mouse beyond 5 units starts
            // approaching. An approach already underway simply continues.
            if (currentMovementType == EApproachMovementType.None)
            {
                if (distance > tryAttackRange)
                {
                    currentMovementType = EApproachMovementType.Closer;
                }
            }
            else if (currentMovementType == EApproachMovementType.Farther)
            {
                currentMovementType = EApproachMovementType.None;
            }
        
            // Execute attack
            if (distance <= tryAttackRange)
            {
                // Fires at any distance up to tryAttackRange. The delay timer restarts from zero
                // and the attack timer gets a random head start between 0 and 0.3.
                mouse.StartAttack();

                tryAttackTimer.Update(0);
                tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
                attackDelayTimer.Ratio = 0f;
            }
        }
        // Attack off
        else
        {
            // While the post-attack delay fills, the mouse stands still.
            if (attackDelayTimer.Check() == false)
            {
                currentMovementType = EApproachMovementType.None;
            }
            else
            {
                // Once the delay is over, an idle mouse under 2.5 retreats until 3.5 away, and one
                // beyond 5 approaches until within 2. Example: at 6 units it walks in until within
                // 2, then stands.
                if (currentMovementType == EApproachMovementType.None)
                {
                    if (distance < 2.5f)
                    {
                        currentMovementType = EApproachMovementType.Farther;
                    }
                    else if (distance > 5f)
                    {
                        currentMovementType = EApproachMovementType.Closer;
                    }
                }
                else if (currentMovementType == EApproachMovementType.Closer)
                {
                    if (distance <= 2f)
                    {
                        currentMovementType = EApproachMovementType.None;
                    }
                }
                else if (currentMovementType == EApproachMovementType.Farther)
                {
                    if (distance >= 3.5f)
                    {
                        currentMovementType = EApproachMovementType.None;
                    }
                }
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
                // Within 0.5 of a path node it moves on to the next node and skips Move for that
                // tick. Without a path it heads straight at the target.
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

    public override bool Weaved()
    {
        return true;
    }
}
