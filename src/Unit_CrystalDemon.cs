using System.Collections.Generic;
using Mirror;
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

    [Header("Crystal")]
    public DemonLaserCrystal crystalPrefab;
    public Transform throwPoint;
    public int maxCrystalCount = 3;
    public float throwSpeed = 4f;
    public float throwPower = 6f;

    private readonly List<DemonLaserCrystal> crystals = new List<DemonLaserCrystal>();

    /// <summary>
    /// Server only: throws a crystal toward the target unless the demon already has its maximum
    /// of crystals waiting.
    /// </summary>
    public DemonLaserCrystal ThrowCrystal(UnitAvatar target)
    {
        crystals.RemoveAll(c => !c);

        if (!isServer || !crystalPrefab || !target || crystals.Count >= maxCrystalCount)
        {
            return null;
        }

        Vector3 start = throwPoint ? throwPoint.position : transform.position;
        DemonLaserCrystal crystal = Instantiate(crystalPrefab, start, Quaternion.identity);
        NetworkServer.Spawn(crystal.gameObject);

        Vector3 direction = (target.transform.position - start).normalized;
        crystal.Initialize(this, target, direction, throwSpeed, throwPower);
        crystals.Add(crystal);
        return crystal;
    }

    public void RemoveCrystal(DemonLaserCrystal crystal)
    {
        crystals.Remove(crystal);
    }
}
