using System;
using UnityEngine;

/// <summary>
/// A weapon with its own fire events: each shot raises onFire with its fire id, which the weapon's
/// animation controllers turn into fire animations.
/// </summary>
public class NewWeapon : MonoBehaviour
{
    public event Action<int> onFire;

    public WeaponController Owner { get; private set; }

    public void Fire(int fireId)
    {
        onFire?.Invoke(fireId);
    }
}
