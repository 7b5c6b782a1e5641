/*
 * Alternates between closing in and holding an attack. When not attacking, it moves along the path
 * until the target is in line of sight and within tryAttackMaxDistance, then stands still. It
 * starts an attack once the interval timer fills, and triggerPullingTimer decides how long the
 * attack is held before StopAttack.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_SoulWeapon_Archer : UnitAI_NewBasic
{
    [Header("Attack")]
    public Timer tryAttackIntervalTimer = new Timer(3f);
    public Timer triggerPullingTimer = new Timer(1f);
    private bool isAttacking;

    public float tryAttackMinDistance = 2;
    public float tryAttackMaxDistance = 6f;
    private Timer raycastTimer = new Timer(0.166f);
    private bool canAttack;

    private Unit_SoulWeapon_Archer archer;

    protected override void Awake()
    {
        base.Awake();
        archer = GetComponent<Unit_SoulWeapon_Archer>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // While the attack is held, the line-of-sight check and the interval timer are paused.
        if (isAttacking == true)
        {
            Avatar.Stop();

            if (triggerPullingTimer.Update(Time.deltaTime) == true)
            {
                isAttacking = false;
                archer.StopAttack();
            }
        }
        else
        {
            Vector2 toTarget = CurrentTarget.transform.position - transform.position;

            // canAttack starts false, so the archer keeps moving until the first cached raycast
            // reports a clear line.
            if (raycastTimer.Update(Time.deltaTime) == true)
            {
                var raycast = Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask);
                if (raycast)
                {
                    canAttack = false;
                }
                else
                {
                    canAttack = true;
                }
            }

            // The interval timer also fills while moving, so an attack can start on the first
            // frame the target is in range.
            tryAttackIntervalTimer.AddTimer(Time.deltaTime);

            if (canAttack == false || toTarget.magnitude > tryAttackMaxDistance)
            {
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
            }
            else
            {
                Avatar.Stop();
            }

            // The archer checks line of sight and distance before firing, so it only shoots from
            // within its maximum range.
            if (canAttack == true && toTarget.magnitude <= tryAttackMaxDistance && tryAttackIntervalTimer.Update(0f) == true)
            {
                isAttacking = true;
                archer.StartAttack();
            }
        }
    }

    protected override void OnLostTarget()
    {
        base.OnLostTarget();

        // Losing the target mid-attack releases the attack at once instead of waiting for
        // triggerPullingTimer.
        if (isAttacking == true)
        {
            isAttacking = false;
            archer.StopAttack();
        }
    }
}
