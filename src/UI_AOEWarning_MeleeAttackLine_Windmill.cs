using UnityEngine;

/// <summary>
/// Warning of a spinning (windmill) attack: a box of the attack's size centred on the attacker.
/// </summary>
public class UI_AOEWarning_MeleeAttackLine_Windmill : UI_AOEWarning_MeleeAttackLine
{
    protected override float PivotAlongLength => 0.5f;
}
