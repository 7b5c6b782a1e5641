using UnityEngine;

// SHELL G1
public class UI_AOEWarning_SamuraiGrab : UI_AOEWarning
{
}
