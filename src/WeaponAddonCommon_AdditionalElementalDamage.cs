/*
 * Adds a second, elemental hit on top of each direct basic, dash or special attack by the owner.
 * When enabled, it subscribes to the owner's three attack events. Each handler scales the owner's
 * statId custom stat by a percent, then by the projectile's swing multiplier and by three
 * compounding damage-bonus stats. It then applies the result as a separate damage instance to the
 * same victim. The public events let other code add to the percent, or adjust the new damage
 * instance for each attack kind before it is applied.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_AdditionalElementalDamage : WeaponAddonCommon_Status
{
    /// <summary>
    /// Handlers receive the running total by reference. Invoking the multicast delegate passes the
    /// same variable through every subscriber, so each one adds to what the previous one left,
    /// starting from 0.
    /// </summary>
    public delegate void CalculateExternalDamagePercent(ref int result);

    public event CalculateExternalDamagePercent onCalculateExternalDamagePercent;

    public delegate void ModifyExternalDamage(DamageInstance damage);
    /// <summary>
    /// Each attack kind has its own event, and each is raised just before the extra damage is
    /// applied.
    /// </summary>
    public event ModifyExternalDamage onModifyExternalDamage_Basic;
    public event ModifyExternalDamage onModifyExternalDamage_Dash;
    public event ModifyExternalDamage onModifyExternalDamage_Special;

    public int additionalDamagePercent = 20;
    public string damageId = "Weapon_AdditionalElementalDamage_Fire";
    public ECustomStat statId = ECustomStat.IceDamage;
    public EDamageElementalType elementalType = EDamageElementalType.Fire;

    private int GetExternalDamagePercent()
    {
        int result = 0;

        if (onCalculateExternalDamagePercent != null)
            onCalculateExternalDamagePercent.Invoke(ref result);

        return result;
    }

    private void ApplyExternalDamageModifiers_Basic(DamageInstance damage)
    {
        if (onModifyExternalDamage_Basic != null)
            onModifyExternalDamage_Basic(damage);
    }

    private void ApplyExternalDamageModifiers_Dash(DamageInstance damage)
    {
        if (onModifyExternalDamage_Dash != null)
            onModifyExternalDamage_Dash(damage);
    }

    private void ApplyExternalDamageModifiers_Special(DamageInstance damage)
    {
        if (onModifyExternalDamage_Special != null)
            onModifyExternalDamage_Special(damage);
    }

    public override Loc.KeywordValue[] BuildKeywords()
    {
        List<Loc.KeywordValue> keywordValues = new List<Loc.KeywordValue>(base.BuildKeywords());

        keywordValues.AddRange(new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", $"<tag={statId}>"),
            new Loc.KeywordValue("PERCENT", additionalDamagePercent.ToString()),
            new Loc.KeywordValue("ELEMENTAL", $"<tag={elementalType}Damage>")
        });

        return keywordValues.ToArray();
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        // This needs parent and its Networkowner to be set when enabled. OnDisableAddon removes
        // the same three handlers.
        parent.Networkowner.OnBasicAttack += OnBasicAttackUnit;
        parent.Networkowner.OnDashAttack += OnDashAttackUnit;
        parent.Networkowner.OnSpecialAttack += OnSpecialAttackUnit;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.Networkowner.OnBasicAttack -= OnBasicAttackUnit;
        parent.Networkowner.OnDashAttack -= OnDashAttackUnit;
        parent.Networkowner.OnSpecialAttack -= OnSpecialAttackUnit;
    }

    void OnBasicAttackUnit(CombatBehaviour avatar, DamageInstance instance, ProjectileBase projectile)
    {
        // Only direct attacks trigger the extra hit; other damage sources are ignored.
        if (instance.fromType == EDamageFromType.DirectAttack)
        {
            UnitAvatar creature = parent.Networkowner.unitAvatar;

            int value = creature.GetCustomStat(statId);
            int bonus = creature.GetCustomStatUnsafe("ADDITIONALELEMENTALDAMAGEBONUS");
            // Worked example: stat 50 with percent 20 + 0 + 0 gives 10 damage. A swingMultiplier
            // of 1.5 raises that to 15.
            int percent = additionalDamagePercent + bonus + GetExternalDamagePercent();
            float damage = (value * percent) / 100f;

            if (projectile)
                damage *= projectile.swingMultiplier;

            // Each bonus multiplies the already-raised value, so the bonuses compound. Continuing
            // the example: WeaponDamageBonus 10 gives 16.5, a basic bonus of 0 keeps 16.5, and
            // FinalWeaponDamage 20 gives 19.8.
            damage += damage * creature.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100;
            damage += damage * creature.GetCustomStat(ECustomStat.BasicAttackDamageBonus) / 100;
            damage += damage * creature.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100;

            // The new instance reuses the triggering hit's point, target faction layers and damage
            // type, but carries its own damageId and the computed amount.
            DamageInstance instance1 = DamageInstance.GetDamage(creature, damageId, instance.damagePoint, instance.targetFactionLayers,
                damage, instance.damageType);

            // The element is set before the modifiers run, so subscribers already see it.
            instance1.elementalType = elementalType;

            ApplyExternalDamageModifiers_Basic(instance1);

            avatar.ApplyDamage(instance1);
        }
    }

    void OnDashAttackUnit(CombatBehaviour avatar, DamageInstance instance, ProjectileBase projectile)
    {
        if (instance.fromType == EDamageFromType.DirectAttack)
        {
            UnitAvatar creature = parent.Networkowner.unitAvatar;

            int value = creature.GetCustomStat(statId);
            int bonus = creature.GetCustomStatUnsafe("ADDITIONALELEMENTALDAMAGEBONUS");
            int percent = additionalDamagePercent + bonus + GetExternalDamagePercent();
            float damage = (value * percent) / 100f;

            if (projectile)
                damage *= projectile.swingMultiplier;

            damage += damage * creature.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100;
            // Same formula as the basic handler, except that the dash bonus stat and the dash
            // event are used.
            damage += damage * creature.GetCustomStat(ECustomStat.DashAttackDamageBonus) / 100;
            damage += damage * creature.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100;

            DamageInstance instance1 = DamageInstance.GetDamage(creature, damageId, instance.damagePoint, instance.targetFactionLayers, 
                damage, instance.damageType);

            instance1.elementalType = elementalType;

            ApplyExternalDamageModifiers_Dash(instance1);

            avatar.ApplyDamage(instance1);
        }
    }

    void OnSpecialAttackUnit(CombatBehaviour avatar, DamageInstance instance, ProjectileBase projectile)
    {
        if (instance.fromType == EDamageFromType.DirectAttack)
        {
            UnitAvatar creature = parent.Networkowner.unitAvatar;

            int value = creature.GetCustomStat(statId);
            int bonus = creature.GetCustomStatUnsafe("ADDITIONALELEMENTALDAMAGEBONUS");
            int percent = additionalDamagePercent + bonus + GetExternalDamagePercent();
            float damage = (value * percent) / 100f;

            if (projectile)
                damage *= projectile.swingMultiplier;

            damage += damage * creature.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100;
            // Same formula again, with the special-attack bonus stat and the special event.
            damage += damage * creature.GetCustomStat(ECustomStat.SpecialAttackDamageBonus) / 100;
            damage += damage * creature.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100;

            DamageInstance instance1 = DamageInstance.GetDamage(creature, damageId, instance.damagePoint, instance.targetFactionLayers,
                damage,
            instance.damageType);

            instance1.elementalType = elementalType;

            ApplyExternalDamageModifiers_Special(instance1);

            avatar.ApplyDamage(instance1);
        }
    }
}
