using UnityEngine;

// SHELL G1
public class UI_AOEWarning_PantherArc : UI_AOEWarning
{
}
