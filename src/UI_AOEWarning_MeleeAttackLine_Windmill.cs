using UnityEngine;

// SHELL G1
public class UI_AOEWarning_MeleeAttackLine_Windmill : UI_AOEWarning
{
}
