/*
 * Makes a stationary unit attack on a repeating timer after an initial delay; both timers are
 * scaled by attack speed and paused while an attack is in progress.
 */
using UnityEngine;

public class UnitAI_OinkTotem : UnitAI_NewBasic
{
    [Header("Oink Totem")]
    public float firstAttackDelayTime = 4f;
    public Timer tryAttackTimer = new Timer(6f);
    private Timer firstAttackDelayTimer;

    private Unit_OinkTotem totem = null;

    protected override void Awake()
    {
        base.Awake();

        totem = GetComponent<Unit_OinkTotem>();

        tryAttackTimer.Ratio = Random.Range(0, 0.7f);
        // Built here so that an inspector value of firstAttackDelayTime is used.
        firstAttackDelayTimer = new Timer(firstAttackDelayTime, false, false);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if (totem.IsAttacking == true)
            return;

        float attackSpeedRatio = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

        if (firstAttackDelayTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
        {
            // The attack timer is only fed on frames where the delay timer's Update returns true.
            if (tryAttackTimer.Update(Time.deltaTime * attackSpeedRatio) == true)
            {
                totem.Attack();
            }
        }
    }
}
