/*
 * Issues no movement here. While Unit_SpikeEye reports no current action, an attack timer scaled
 * by bonus attack speed advances and calls Attack each time it fires.
 */
using UnityEngine;
using System;
using Cysharp.Threading.Tasks;
using System.Threading;

public class UnitAI_SpikeEye : UnitAI_NewBasic
{
    private Unit_SpikeEye spikeEye;

    public Timer attackTimer = new Timer(1.5f);

    protected override void Awake()
    {
        base.Awake();
        spikeEye = GetComponent<Unit_SpikeEye>();
        // A random start ratio staggers the first attacks of several spike eyes.
        attackTimer.Ratio = UnityEngine.Random.Range(0f, 0.75f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if (spikeEye.CurrentAction != Unit_SpikeEye.EAction.None)
            return;

        float bonusSpeedMultiplier = (100f + Avatar.GetBonusAttackSpeed()) / 100f;

        if (attackTimer.Update(Time.deltaTime * bonusSpeedMultiplier) == true)
        {
            spikeEye.Attack();
        }
    }
}
