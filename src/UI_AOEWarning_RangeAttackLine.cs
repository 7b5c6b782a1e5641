using UnityEngine;

// SHELL G1
public class UI_AOEWarning_RangeAttackLine : UI_AOEWarning
{
}
