using UnityEngine;

// SHELL G1
public class UI_AOEWarning_MeleeAttackLine : UI_AOEWarning
{
}
