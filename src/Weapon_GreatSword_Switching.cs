using UnityEngine;

/// <summary>
/// A great sword that can switch into twin mode: the twin sword appears on the off-hand shoulder
/// while a twin-mode buff lasts.
/// </summary>
public class Weapon_GreatSword_Switching : WeaponBasic
{
    [Header("Twin Mode")]
    public SubWeapon twinWeapon;

    public bool IsTwinMode { get; private set; }

    public void ActivateTwinWeapon()
    {
        IsTwinMode = true;
        if (twinWeapon)
        {
            twinWeapon.SetMainWeapon(this);
            twinWeapon.Activate();
        }
    }

    public void DeactivateTwinWeapon()
    {
        IsTwinMode = false;
        if (twinWeapon)
        {
            twinWeapon.SetMainWeapon(this);
            twinWeapon.Deactivate();
        }
    }
}
