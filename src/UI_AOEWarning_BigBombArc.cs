/*
 * Adds nothing to UI_AOEWarning_PantherArc; it only gives that behavior its own type.
 */
using UnityEngine;

public class UI_AOEWarning_BigBombArc : UI_AOEWarning_PantherArc
{
}
