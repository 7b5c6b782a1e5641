using UnityEngine;

/// <summary>
/// Melee box warning centred on its position instead of starting there; the owner moves and turns
/// it while the attack is readied.
/// </summary>
public class UI_AOEWarning_MeleeAttackLine_Center : UI_AOEWarning_MeleeAttackLine
{
    protected override float PivotAlongLength => 0.5f;
}
