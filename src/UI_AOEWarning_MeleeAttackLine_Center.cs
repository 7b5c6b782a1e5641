using UnityEngine;

// SHELL G1
public class UI_AOEWarning_MeleeAttackLine_Center : UI_AOEWarning
{
}
