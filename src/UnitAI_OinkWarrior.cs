/*
 * Controls a melee unit that keeps its distance until its attack timer is ready, then closes in
 * and attacks within 2 units. A move-delay timer holds it still after spawning, after a retreat
 * and after each attack. Movement state is Closer, Farther or None, with separate enter and exit
 * distances for the ready and not-ready cases.
 */
using UnityEngine;

public class UnitAI_OinkWarrior : UnitAI_NewBasic
{
    public Timer tryAttackTimer = new Timer(3f);
    private Timer moveDelayTimer = new Timer(1f, false, false);
    private Unit_OinkWarrior attackable = null;
    private EApproachMovementType currentMovementType = EApproachMovementType.None;

    protected override void Awake()
    {
        base.Awake();

        attackable = GetComponent<Unit_OinkWarrior>();
        // Randomizes the starting pause to 0.5–3 s and the attack interval to 3 s times 0.85–1.25,
        // giving 2.55–3.75 s, started 0–80% filled.
        moveDelayTimer.time = Random.Range(0.5f, 3f);
        moveDelayTimer.Ratio = 0f;
        tryAttackTimer.time = tryAttackTimer.time * Random.Range(0.85f, 1.25f);
        tryAttackTimer.Ratio = Random.Range(0f, 0.8f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        float attackSpeedRatio = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

        if (attackable.IsAttacking == false)
        {
            // The attack timer only fills while the unit is not attacking; below it is only
            // tested, through Check and Update(0f).
            tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedRatio);
        }

        Vector2 delta = CurrentTarget.transform.position - transform.position;
        float deltaMag = delta.magnitude;

        // Movement State
        if (moveDelayTimer.Check() == false)
        {
            // During the pause the warrior stands still, and the pause only counts down while it
            // is not attacking.
            currentMovementType = EApproachMovementType.None;

            if (attackable.IsAttacking == false)
                moveDelayTimer.AddTimer(Time.deltaTime);
        }
        else if (currentMovementType == EApproachMovementType.None)
        {
            // When not ready, it keeps between 0.66 and 6 units; when ready, it approaches beyond
            // 2 units and backs off only under 0.10.
            if (tryAttackTimer.Check() == false)
            {
                if (deltaMag < 0.66f)
                    currentMovementType = EApproachMovementType.Farther;
                else if (deltaMag > 6f)
                    currentMovementType = EApproachMovementType.Closer;
            }
            else
            {
                if (deltaMag < 0.10f)
                    currentMovementType = EApproachMovementType.Farther;
                else if (deltaMag > 2f)
                    currentMovementType = EApproachMovementType.Closer;
            }
        }
        else if (currentMovementType == EApproachMovementType.Closer)
        {
            // The approach ends at 4 units when not ready and at 1.5 units when ready.
            if (tryAttackTimer.Check() == false)
            {
                if (deltaMag <= 1.0f * 4f)
                    currentMovementType = EApproachMovementType.None;
            }
            else
            {
                if (deltaMag <= 1.0f * 1.5f)
                    currentMovementType = EApproachMovementType.None;
            }
        }
        else if (currentMovementType == EApproachMovementType.Farther)
        {
            if (tryAttackTimer.Check() == false)
            {
                // The retreat ends at 2.2 units (1.5 when ready) and starts a fresh 0.5–1 s pause.
                if (deltaMag >= 1.0f * 2.2f)
                {
                    currentMovementType = EApproachMovementType.None;
                    moveDelayTimer.time = Random.Range(0.5f, 1f);
                    moveDelayTimer.Ratio = 0f;
                }
            }
            else
            {
                if (deltaMag >= 1.0f * 1.5f)
                {
                    currentMovementType = EApproachMovementType.None;
                    moveDelayTimer.time = Random.Range(0.5f, 1f);
                    moveDelayTimer.Ratio = 0f;
                }
            }
        }

        // Attack
        if (deltaMag < 2.0f)
        {
            // Update(0f) adds no time, so it only tests the interval filled above. Example: when
            // ready at 3 units, the warrior approaches, stops at 1.5 and attacks once under 2.
            if (tryAttackTimer.Update(0f) == true)
            {
                // Each attack starts a 0.5–1.5 s pause and restarts the interval 0–30% filled.
                moveDelayTimer.time = Random.Range(0.5f, 1.5f);
                moveDelayTimer.Ratio = 0f;
                tryAttackTimer.Ratio = Random.Range(0f, 0.3f);

                attackable.StartAttack();
            }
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
                    if (nodeDelta.magnitude < 0.5f)
                    {
                        MoveNextPathNode();
                        break;
                    }

                    Avatar.Move(nodeDelta);
                }
                else
                {
                    Avatar.Move(delta);
                }

                break;
        }
    }
}
