/*
 * Initialize loads every WeaponSkillEntity under Resources/WeaponSkill and groups them by
 * weaponType, in the order LoadAll returns them. It rebuilds the lookup from scratch each call, so
 * entries never double. Destroy drops the lookup until Initialize runs again.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The weapon skills (Resources/WeaponSkill) by weapon type.
/// </summary>
public static class WeaponSkillDatabase
{
    private static Dictionary<EWeaponType, List<WeaponSkillEntity>> skillsByWeapon;

    public static void Initialize()
    {
        skillsByWeapon = new Dictionary<EWeaponType, List<WeaponSkillEntity>>();
        foreach (WeaponSkillEntity skill in Resources.LoadAll<WeaponSkillEntity>("WeaponSkill"))
        {
            if (!skillsByWeapon.TryGetValue(skill.weaponType, out var list))
            {
                list = new List<WeaponSkillEntity>();
                skillsByWeapon.Add(skill.weaponType, list);
            }
            list.Add(skill);
        }
    }

    public static void Destroy()
    {
        skillsByWeapon = null;
    }
}
