/*
 * Keeps a found target at a comfortable distance and attacks when an attack-speed-scaled timer
 * fills and the target is close. Movement is a three-state machine (None, Closer, Farther) with
 * separate entry and exit distances for hysteresis. The threshold set switches from idle values to
 * attack values once the timer is ready, and after each attack the soldier stands still for a
 * short random wait. Decisions are made only while the Unit_Soldier state is None.
 */
using UnityEngine;
using System;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_Soldier : UnitAI_NewBasic
{
    protected Unit_Soldier soldier;

    public Timer tryAttackTimer = new Timer(3f);
    private Timer waitingTimer = new Timer(1f);

    //idle
    public float distanceNoneToFartherForIdle = 0.66f;
    public float distanceFartherToNoneForIdle = 2.2f;
    public float distanceNoneToCloserForIdle = 6f;
    public float distanceCloserToNoneForIdle = 4f;

    //attack
    public float distanceNoneToFartherForAttack = 0.1f;
    public float distanceFartherToNoneForAttack = 1.5f;
    public float distanceNoneToCloserForAttack = 2f;
    public float distanceCloserToNoneForAttack = 1.5f;

    [Header("Waiting After Attack")]
    private bool isWatingAfterAttack;

    [Header("Distance")]
    public bool gizmosDrawForAttack;
    private EApproachMovementType currentMovementType;


    /// <summary>
    /// Yellow spheres show the Farther entry and exit radii and white spheres the Closer pair, for
    /// whichever threshold set gizmosDrawForAttack selects.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;

        if(gizmosDrawForAttack)
        {
            Gizmos.DrawWireSphere(transform.position, distanceFartherToNoneForAttack);
            Gizmos.DrawWireSphere(transform.position, distanceNoneToFartherForAttack);
        }
        else
        {
            Gizmos.DrawWireSphere(transform.position, distanceFartherToNoneForIdle);
            Gizmos.DrawWireSphere(transform.position, distanceNoneToFartherForIdle);
        }


        Gizmos.color = Color.white;

        if (gizmosDrawForAttack)
        {
            Gizmos.DrawWireSphere(transform.position, distanceNoneToCloserForAttack);
            Gizmos.DrawWireSphere(transform.position, distanceCloserToNoneForAttack);
        }
        else
        {
            Gizmos.DrawWireSphere(transform.position, distanceNoneToCloserForIdle);
            Gizmos.DrawWireSphere(transform.position, distanceCloserToNoneForIdle);
        }
    }

    protected override void Awake()
    {
        base.Awake();
        soldier = GetComponent<Unit_Soldier>();

        // With the default of 3, the period becomes 1.5 to 3.75 seconds per soldier. A random
        // start ratio spreads the first attacks apart.
        tryAttackTimer.time = tryAttackTimer.time * UnityEngine.Random.Range(0.5f, 1.25f);
        tryAttackTimer.Ratio = UnityEngine.Random.Range(0.25f, 0.75f);

        waitingTimer.time = UnityEngine.Random.Range(0.3f, 0.5f);
        waitingTimer.SetTimer(0f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if(soldier.CurrentState != Unit_Soldier.EState.None)
            return;


        Vector2 toTarget = CurrentTarget.transform.position - transform.position;
        float distance = toTarget.magnitude;

        // During the post-attack wait, the soldier holds still and the attack timer gets no time.
        if(isWatingAfterAttack == true)
        {
            currentMovementType = EApproachMovementType.None;

            if(waitingTimer.Update(Time.deltaTime) == true)
            {
                isWatingAfterAttack = false;
            }
        }
        else
        {
            float bonusSpeedMultiplier = (100f + Avatar.GetBonusAttackSpeed()) / 100f;
            tryAttackTimer.AddTimer(Time.deltaTime * bonusSpeedMultiplier);

            if (currentMovementType == EApproachMovementType.None)
            {
                if(tryAttackTimer.Check() == false)
                {
                    if (distance < distanceNoneToFartherForIdle)
                        currentMovementType = EApproachMovementType.Farther;
                    else if (distance > distanceNoneToCloserForIdle)
                        currentMovementType = EApproachMovementType.Closer;
                }
                else
                {
                    // From None with the timer ready, a movement is always chosen. The soldier
                    // keeps approaching until the exit distance returns it to None.
                    if (distance < distanceNoneToFartherForAttack)
                        currentMovementType = EApproachMovementType.Farther;
                    else
                        currentMovementType = EApproachMovementType.Closer;
                }
            }
            else if (currentMovementType == EApproachMovementType.Closer)
            {
                if (tryAttackTimer.Check() == false)
                {
                    if (distance <= distanceCloserToNoneForIdle)
                        currentMovementType = EApproachMovementType.None;
                }
                else
                {
                    if (distance <= distanceCloserToNoneForAttack)
                        currentMovementType = EApproachMovementType.None;
                }
            }
            else if (currentMovementType == EApproachMovementType.Farther)
            {
                if (tryAttackTimer.Check() == false)
                {
                    if (distance >= distanceFartherToNoneForIdle)
                        currentMovementType = EApproachMovementType.None;
                }
                else
                {
                    if (distance >= distanceFartherToNoneForAttack)
                        currentMovementType = EApproachMovementType.None;
                }
            }
        }



        // This check runs even during the wait. Update(0f) adds no time, so the result depends
        // only on what AddTimer accumulated.
        if (distance < distanceCloserToNoneForAttack && tryAttackTimer.Update(0f) == true)
        {
            isWatingAfterAttack = true;

            // The post-attack wait is 0.25 to 0.4 seconds, slightly shorter than the 0.3 to 0.5
            // range set in Awake.
            waitingTimer.time = UnityEngine.Random.Range(0.25f, 0.4f);
            waitingTimer.SetTimer(0f);

            soldier.StartAttack();
        }


        switch (currentMovementType)
        {
            default:
                break;
            case EApproachMovementType.None:
                Avatar.Stop();
                break;
            case EApproachMovementType.Farther:
                // Retreat goes straight away from the target, without pathing.
                Avatar.Move(-toTarget);
                break;
            case EApproachMovementType.Closer:
                if(IsPathAvailable == true)
                {
                    Vector2 dir = (Vector2)CurrentPathNode - (Vector2)transform.position;

                    if(dir.magnitude < 0.5f)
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
