/*
 * A UnitAvatar variant that only overrides Weaved to return true.
 */
using Mirror;
using UnityEngine;

public class Unit_Scarecrow : UnitAvatar
{
    public Unit_Scarecrow() { }
    public override bool Weaved() { return true; }
}
