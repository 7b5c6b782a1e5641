using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The weapon skills a player has equipped through weapon skill charms, with their cooldowns; OnUsedSkill
/// reports a use's result (PlayerSpawner shows it).
/// </summary>
public class WeaponSkillController : MonoBehaviour
{
    public event Action<ECanUseSkillResult> OnUsedSkill;

    private readonly List<EquippedWeaponSkillInstance> equippedSkills = new List<EquippedWeaponSkillInstance>();
    private UnitAvatar unitAvatar;

    private void Awake()
    {
        unitAvatar = GetComponent<UnitAvatar>();
    }

    private void Update()
    {
        foreach (var skill in equippedSkills)
        {
            if (skill.cooldownRemaining > 0f)
            {
                skill.cooldownRemaining = Mathf.Max(0f, skill.cooldownRemaining - Time.deltaTime);
            }
        }
    }

    public EquippedWeaponSkillInstance EquipSkill(Charm_WeaponSkill charm, NewItemOwnInstance item)
    {
        var equipped = new EquippedWeaponSkillInstance(charm, item);
        equippedSkills.Add(equipped);
        return equipped;
    }

    public void UnequipSkill(EquippedWeaponSkillInstance equipped)
    {
        equippedSkills.Remove(equipped);
    }
}
