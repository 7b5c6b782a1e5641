using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Crystal demon: throws laser crystals (DemonLaserCrystal) that bounce toward its target and fire
/// a laser there. A crystal leaves the demon's list once it commits to firing.
/// </summary>
public class Unit_CrystalDemon : UnitAvatar
{
    public enum EState
    {
        Idle,
        Throw,
        Recover,
    }

    private readonly List<DemonLaserCrystal> crystals = new List<DemonLaserCrystal>();

    public void RemoveCrystal(DemonLaserCrystal crystal)
    {
        crystals.Remove(crystal);
    }
}
