using UnityEngine;

// SHELL G1
public class UI_AOEWarning_Rectangle : UI_AOEWarning
{
}
