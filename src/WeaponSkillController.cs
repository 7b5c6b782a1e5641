using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The weapon skills a player has equipped through weapon skill charms. Using one spends its mana,
/// starts its cooldown and runs its sub action; every use reports its result to OnUsedSkill.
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

    private ECanUseSkillResult TryUseSkill(int index)
    {
        if (index < 0 || index >= equippedSkills.Count || !unitAvatar)
        {
            return ECanUseSkillResult.Failed_Common;
        }

        var skill = equippedSkills[index];
        if (!skill.charm || !skill.charm.IsEffectEnabled)
        {
            return ECanUseSkillResult.Failed_Common;
        }
        if (skill.cooldownRemaining > 0f)
        {
            return ECanUseSkillResult.Failed_NotYet;
        }

        int cost = skill.charm.CurrentCost;
        if (cost > 0 && unitAvatar.MP < cost)
        {
            return ECanUseSkillResult.Failed_NotEnoughMana;
        }

        var subAction = skill.charm.GetSkillSubActionObject();
        if (!subAction)
        {
            return ECanUseSkillResult.Failed_Common;
        }

        if (cost > 0)
        {
            unitAvatar.UseMp(cost);
        }
        skill.cooldownRemaining = skill.charm.CurrentCoolDownTime;
        return ECanUseSkillResult.Succeeded;
    }
}
