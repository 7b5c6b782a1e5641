/*
 * Walks toward the target along the path until within tryAttackRange, then stands still and starts
 * an attack whenever the always-running timer is ready.
 */
using UnityEngine;
using System;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_Striker : UnitAI_NewBasic
{
    private Unit_Striker striker;

    public float tryAttackRange = 2f;
    public Timer tryAttackTimer = new Timer(3f);

    protected override void Awake()
    {
        base.Awake();
        striker = GetComponent<Unit_Striker>();
        tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.7f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // The timer advances in every found-enemy frame, including while walking. The attack check
        // below passes 0 to read it without adding time.
        tryAttackTimer.AddTimer(Time.deltaTime);

        Vector2 toTarget = CurrentTarget.transform.position - transform.position;

        if(toTarget.magnitude > tryAttackRange)
        {
            if (IsPathAvailable == true)
            {
                Vector2 dir = ((Vector2)CurrentPathNode - (Vector2)transform.position);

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
        }
        else
        {
            if(striker.IsAttacking == true)
            {
                // During an attack, the striker keeps moving straight at the target instead of
                // stopping.
                Avatar.Move(toTarget);
            }
            else
            {
                Avatar.Stop();

                if(tryAttackTimer.Update(0f) == true)
                {
                    // Later attempts restart from a random ratio of 0 to 0.3, which spaces attacks
                    // irregularly.
                    tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
                    striker.StartAttack();
                }
            }
        }
    }
}
