using Mirror;
using UnityEngine;

public class Unit_SkeletonMage : UnitAvatar
{
    public Unit_SkeletonMage() { }
    public override bool Weaved() { return true; }
}
