using System;
using UnityEngine;

/// <summary>
/// The older weapon controller of an avatar: holds the equipped WeaponBasic on its shoulders and
/// tells listeners when a weapon is equipped or unequipped and when a weapon skill's sub action
/// begins and ends.
/// </summary>
public class WeaponController : MonoBehaviour
{
    public WeaponShoulder shoulder;
    public WeaponShoulder subShoulder;

    public event Action<WeaponBasic> OnWeaponEquippedForClient;
    public event Action<WeaponBasic> OnWeaponUnequipped;
    public event Action<WeaponSkillSubAction> OnBeginSubAction;
    public event Action<WeaponSkillSubAction> OnEndSubAction;

    private WeaponBasic currentWeapon;

    public WeaponBasic GetWeapon()
    {
        return currentWeapon;
    }

    /// <summary>
    /// Puts the weapon on the main shoulder, unequipping the one held before.
    /// </summary>
    public void Equip(WeaponBasic weapon)
    {
        if (currentWeapon == weapon)
        {
            return;
        }
        Unequip();

        currentWeapon = weapon;
        if (!currentWeapon)
        {
            return;
        }
        if (shoulder)
        {
            currentWeapon.transform.SetParent(shoulder.transform);
            currentWeapon.transform.localPosition = Vector3.zero;
        }
        currentWeapon.OnEquipped(this);
        OnWeaponEquippedForClient?.Invoke(currentWeapon);
    }

    public void Unequip()
    {
        if (!currentWeapon)
        {
            return;
        }
        var weapon = currentWeapon;
        currentWeapon = null;
        weapon.OnUnequipped();
        OnWeaponUnequipped?.Invoke(weapon);
    }

    public void BeginSubAction(WeaponSkillSubAction subAction)
    {
        OnBeginSubAction?.Invoke(subAction);
    }

    public void EndSubAction(WeaponSkillSubAction subAction)
    {
        OnEndSubAction?.Invoke(subAction);
    }
}
