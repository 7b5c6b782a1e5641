/*
 * Sets up this unit's animation state machine to switch between IDLE and MOVE depending on
 * IsAvailableMoveByInput. When the server starts, it also gives the unit its custom stats.
 */
using System.Collections.Generic;
using UnityEngine;

public class Unit_OinkShaman : UnitAvatar
{
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE",
            new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE",
            new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));
        return buffer;
    }


    public override void OnStartServer()
    {
        base.OnStartServer();

        // All four damage stats take the same attack value, so every damage type scales together.
        AddCustomStat(ECustomStat.PhysicalDamage, attack);
        AddCustomStat(ECustomStat.FireDamage, attack);
        AddCustomStat(ECustomStat.IceDamage, attack);
        AddCustomStat(ECustomStat.LightningDamage, attack);

        AddCustomStat(ECustomStat.CooldownRecoverySpeed, 200);
    }
}
