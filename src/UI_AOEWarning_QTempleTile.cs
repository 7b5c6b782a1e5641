using UnityEngine;

// SHELL G1
public class UI_AOEWarning_QTempleTile : UI_AOEWarning
{
}
