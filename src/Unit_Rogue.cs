/*
 * Declares an enemy avatar that adds nothing to UnitAvatar's behavior.
 */
using UnityEngine;

public class Unit_Rogue : UnitAvatar
{
}
