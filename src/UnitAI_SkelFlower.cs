/*
 * Runs a hide-and-show ambush cycle. While a target is found, the visible flower gets one attack
 * chance per appearance, then hides after hideTimer. OnHide picks a new point near the target, the
 * hidden flower walks the path there, and showTimer brings it back up. A line-of-sight raycast
 * cached every 0.166 s in canAttack gates attacks. It also speeds hiding when the view is blocked
 * and speeds showing when the view is clear.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using UnityEngine;

public class UnitAI_SkelFlower : UnitAI_NewBasic
{
    private Unit_SkelFlower skelFlower;
    [Header("SkelFlower")]
    public float tryAttackRange = 6f;
    public Timer tryAttackTimer = new Timer(3f);
    private Timer raycastTimer = new Timer(0.166f);
    private bool canAttack;
    public Timer hideTimer = new Timer(3f);
    public Timer showTimer = new Timer(1.5f);
    /// <summary>
    /// Set by OnShow and cleared on the first frame the attack conditions hold, even if
    /// tryAttackTimer was not ready. Each appearance therefore gives at most one attack attempt.
    /// </summary>
    private bool fireChance;

    private Vector3 moveTargetPoint = Vector3.zero;

    [Header("Idle Moving Override")]
    public float idleMovingTime = 0.3f;
    public float idleMoveTime = 1f;


    protected override void Awake()
    {
        base.Awake();
        skelFlower = GetComponent<Unit_SkelFlower>();

        idleMovingTimer.time = idleMovingTime;
        idleMoveTimer.time = idleMoveTime;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        fireChance = false;

        // Handlers are attached only on server start, and both handlers check isServer again
        // before changing state.
        skelFlower.OnHide += OnHide;
        skelFlower.OnShow += OnShow;
        moveTargetPoint = transform.position;

        tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
        hideTimer.Ratio = UnityEngine.Random.Range(0f, 0.5f);
        showTimer.Ratio = UnityEngine.Random.Range(0f, 0.5f);
    }

    protected override void OnAIUpdate_PeacefulState()
    {
        base.OnAIUpdate_PeacefulState();

        if (skelFlower.IsHide)
        {
            if (showTimer.Update(Time.deltaTime) == true)
            {
                Avatar.Stop();
                skelFlower.Show();
            }
        }
        else
        {
            Avatar.Stop();
            // Progress at half rate makes hiding without a target take twice as long as hiding
            // with an unblocked view of a found target.
            if(skelFlower.IsHiding == false && skelFlower.IsAttacking == false && hideTimer.Update(Time.deltaTime * 0.5f) == true)
            {
                hideTimer.Ratio = UnityEngine.Random.Range(0f, 0.5f);
                skelFlower.Hide();
            }
        }
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if (skelFlower.IsAttacking == true)
            return;

        float bonusSpeedMultiplier = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

        if (skelFlower.IsHide == false)
        {
            // The attack timer fills only while the flower is visible. The check below passes 0,
            // so it reads that progress without adding more time.
            tryAttackTimer.AddTimer(Time.deltaTime * bonusSpeedMultiplier);
        }

        Vector2 toTarget = CurrentTarget.transform.position - transform.position;

        if(raycastTimer.Update(Time.deltaTime) == true)
        {
            var raycast = Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask);
            if(raycast)
            {
                canAttack = false;
            }
            else
            {
                canAttack = true;
            }
        }

        // While the hide animation runs but IsHide is still false, neither branch applies and the
        // flower does nothing this frame.
        if(skelFlower.IsHiding == false)
        {
            if (fireChance == true && canAttack == true && toTarget.magnitude < tryAttackRange && skelFlower.IsReadyToAttack == true)
            {
                if (tryAttackTimer.Update(0f) == true)
                {
                    tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
                    skelFlower.Attack();
                }

                fireChance = false;
            }

            if (skelFlower.IsAttacking == false)
            {
                if (hideTimer.Update(Time.deltaTime * (canAttack == false ? 2f : 1f)) == true)
                {
                    hideTimer.Ratio = UnityEngine.Random.Range(0f, 0.2f);
                    skelFlower.Hide();
                }
            }
        }
        else if (skelFlower.IsHide == true)
        {
            if(IsPathAvailable == true)
            {
                Vector2 dir = (Vector2)CurrentPathNode - (Vector2)transform.position;

                if (dir.magnitude < 0.5f)
                {
                    if(MoveNextPathNode() == true)
                        Avatar.Stop();
                }
                else
                {
                    Avatar.Move(dir);
                }
            }
            else
            {
                Avatar.Stop();
            }

            // A clear line of sight doubles the show rate, so an exposed target brings the flower
            // up sooner.
            if (showTimer.Update(Time.deltaTime * (canAttack == true ? 2f : 1f)) == true)
            {
                Avatar.Stop();
                skelFlower.Show();
            }
        }
    }

    protected override void OnLostTarget()
    {
        base.OnLostTarget();

        // Only a hidden flower is forced to show. Its timers are re-randomized so the next
        // engagement starts from a fresh offset.
        if (skelFlower.IsHide == true)
        {
            Avatar.Stop();
            skelFlower.Show();

            tryAttackTimer.Ratio = UnityEngine.Random.Range(0f, 0.3f);
            showTimer.Ratio = UnityEngine.Random.Range(0f, 0.5f);
            hideTimer.Ratio = UnityEngine.Random.Range(0f, 0.5f);
        }
    }


    /// <summary>
    /// Returns moveTargetPoint chosen in OnHide instead of the target's position, so the hidden
    /// flower heads for that point.
    /// </summary>
    protected override Vector3 GetPathDestinationOnFoundEnemy()
    {
        return moveTargetPoint;
    }

    protected override Vector3 GetAimPositionOnFoundEnemy()
    {
        return CurrentTarget.transform.position;
    }

    private void OnShow()
    {
        if (isServer == true)
        {
            fireChance = true;
        }
    }

    private void OnHide()
    {
        if (isServer == true)
        {
            if (CurrentTarget != null)
            {
                // Makes up to 50 attempts. Each picks a random direction and a range from 4 to
                // 0.75 × tryAttackRange (4 to 4.5 with the default of 6), then casts a ray from
                // the target against tiles and pits. A point is accepted when nothing is hit or
                // the first hit is at least 3 units away.
                int tryCount = 50;

                Vector3 targetPosition = CurrentTarget.transform.position;
                Vector3 movePosition = Vector3.zero;

                while (tryCount > 0)
                {
                    Vector3 randomDir = UnityEngine.Random.insideUnitCircle.normalized;
                    float range = UnityEngine.Random.Range(4, tryAttackRange * 0.75f);
                    var raycast = Physics2D.Raycast(targetPosition, randomDir, range, CombatManager.TileLayerMask | CombatManager.PitLayerMask);
                    if (raycast == false || raycast.distance >= 3f)
                    {
                        movePosition = targetPosition + randomDir * range;
                        break;
                    }

                    tryCount--;
                }

                // tryCount stays above zero only when the loop broke on success. After 50
                // failures, or with no target, the flower keeps its current position as the
                // destination.
                if (tryCount > 0)
                {
                    moveTargetPoint = movePosition;
                }
                else
                {
                    moveTargetPoint = transform.position;
                }
            }
            else
            {
                moveTargetPoint = transform.position;
            }
        }
    }
}
