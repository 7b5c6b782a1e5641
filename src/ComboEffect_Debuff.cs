/*
 * When the combo reaches a threshold, this effect applies a debuff to units that the owning avatar
 * hits with damage of a chosen element. Each debuffed unit gets a cooldown entry. The server's
 * Update counts these entries down and removes expired ones, and a unit can be debuffed again only
 * once its entry is gone. OnEnableEffect subscribes the hit handler and OnDisableEffect
 * unsubscribes it. Both tiers build their description text from the same keyword table.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ComboEffect_Debuff : ComboEffectBase
{
	[Header("Combo (Activate)")]
	public int debuffActivateComboCount = 2;
	public LocalizedString debuffActivateEffectNameString = new LocalizedString("ComboEffect_DEBUFF_DebuffActivateName");
	public LocalizedString debuffActivateEffectString = new LocalizedString("ComboEffect_DEBUFF_DebuffActivate");
	public float debuffActivateCooldownTime = 2f;
	public EDamageElementalType damageElementalTargetType = EDamageElementalType.Fire;
    public CharacterDebuff debuffPrefab = null;

    [Header("Cooldown")]
    public List<CooldownInfo> cooldownInfos = new List<CooldownInfo>();
    public string debuffName = "Frostbite";
    /// <summary>
    /// One entry per debuffed target; cooldownTimer counts down in seconds from
    /// debuffActivateCooldownTime.
    /// </summary>
    public class CooldownInfo
    {
        public float cooldownTimer = 0f;
        public UnitAvatar avatar = null;
    }

    [Header("Combo (Haste)")]
    public int debuffHasteComboCount = 10;
    public int debuffHastePercent = 100;
    public LocalizedString debuffHasteEffectString = new LocalizedString("ComboEffect_DEBUFF_DebuffHaste");
    private void Update()
    {
        if (isServer)
        {
            // Iterating backwards keeps RemoveAt from shifting the next unvisited entry into the
            // current index, which would skip it. Only the server ticks timers here.
            for (int i = cooldownInfos.Count - 1; i >= 0; i--)
            {
                cooldownInfos[i].cooldownTimer -= Time.deltaTime;
                if (cooldownInfos[i].cooldownTimer <= 0f)
                {
                    cooldownInfos.RemoveAt(i);
                }
            }
        }
    }
    /// <summary>
    /// TIME uses the "0.#" format, so 2f shows as "2" and 2.5f as "2.5".
    /// </summary>
    public override Loc.KeywordValue[] BuildDefaultEffectKeyword()
    {
        Loc.KeywordValue[] t_KeywordValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("EFFECTNAME", debuffActivateEffectNameString.ToString()),
            new Loc.KeywordValue("TIME", debuffActivateCooldownTime.ToString("0.#")),
            new Loc.KeywordValue("VALUE", debuffHastePercent.ToString() + "%"),
            new Loc.KeywordValue("ELEMENTAL", string.Format("<tag=Elemental_{0}>", damageElementalTargetType)),
            new Loc.KeywordValue("DEBUFF", "<tag="+debuffName+">")
        };

        return t_KeywordValues;
    }
    protected override void OnRequestComboData(UnitAvatar avatar, List<ComboEffectElement> elements)
    {
        base.OnRequestComboData(avatar, elements);

        Loc.KeywordValue[] t_KeywordValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("EFFECTNAME", debuffActivateEffectNameString.ToString()),
            new Loc.KeywordValue("TIME", debuffActivateCooldownTime.ToString("0.#")),
            new Loc.KeywordValue("VALUE", debuffHastePercent.ToString() + "%"),
            new Loc.KeywordValue("ELEMENTAL", string.Format("<tag=Elemental_{0}>", damageElementalTargetType)),
            new Loc.KeywordValue("DEBUFF", "<tag="+debuffName+">")
        };

        // The first element describes the debuff tier and the second describes the haste tier;
        // both resolve placeholders through Loc and then KeywordDatabase.
        ComboEffectElement t_ComboEffectElement1 = new ComboEffectElement();
        t_ComboEffectElement1.comboCount = debuffActivateComboCount;
        t_ComboEffectElement1.effectName = KeywordDatabase.Convert(Loc.Convert(debuffActivateEffectString.ToString(), t_KeywordValues), false, true, true);
        elements.Add(t_ComboEffectElement1);

        ComboEffectElement t_ComboEffectElement2 = new ComboEffectElement();
        t_ComboEffectElement2.comboCount = debuffHasteComboCount;
        t_ComboEffectElement2.effectName = KeywordDatabase.Convert(Loc.Convert(debuffHasteEffectString.ToString(), t_KeywordValues), false, true, true);
        elements.Add(t_ComboEffectElement2);
    }
    /// <summary>
    /// Returns the highest tier reached. With thresholds 2 and 10, a comboCount of 5 returns 2, a
    /// comboCount of 12 returns 10, and a comboCount of 1 keeps the base result.
    /// </summary>
    protected override int OnEnableEffect(int comboCount, int oldComboCount)
    {
        int t_ActiveComboCount = base.OnEnableEffect(comboCount, oldComboCount);


        if (comboCount >= debuffActivateComboCount)
        {
            t_ActiveComboCount = debuffActivateComboCount;
            // The haste tier below only raises the reported count; this subscription is what makes
            // hits apply the debuff.
            Networkavatar.OnAttackUnit += OnAttackUnit;
        }

        if (comboCount >= debuffHasteComboCount)
        {
            t_ActiveComboCount = debuffHasteComboCount;
        }
        return t_ActiveComboCount;
    }
    protected override void OnDisableEffect()
    {
        base.OnDisableEffect();

        // The avatar may already be destroyed when the effect is disabled, so it is checked before
        // unsubscribing.
        if (Networkavatar)
        {
            Networkavatar.OnAttackUnit -= OnAttackUnit;
        }
    }
    /// <summary>
    /// Checks run in order: attacker alive, target alive, not elemental-effect damage, not flagged
    /// to skip debuffs, and matching element. Any failure leaves the target untouched.
    /// </summary>
    private void OnAttackUnit(UnitAvatar avatar, DamageInstance instance)
    {
        if (!Networkavatar || Networkavatar.IsDead)
        {
            return;
        }
        if (!avatar || avatar.IsDead)
        {
            return;
        }
        if (instance.damageType == EDamageType.ElementalEffectDamage)
        {
            return;
        }

        if (instance.ignoreDebuffTouch)
        {
            return;
        }

        if (instance.IsSameElementalType(damageElementalTargetType) == false)
        {
            return;
        }

        // A linear search, so a target that still has a live entry is not debuffed again until
        // Update removes that entry.
        bool t_CheckExist = false;
        foreach (CooldownInfo check in cooldownInfos)
        {
            if(check.avatar == avatar)
            {
                t_CheckExist = true;
                break;
            }
        }

        if (t_CheckExist)
        {
            return;
        }

        CooldownInfo t_NewInfo = new CooldownInfo();
        t_NewInfo.avatar = avatar;
        t_NewInfo.cooldownTimer = debuffActivateCooldownTime;

        // The cooldown is recorded before the debuff is applied, so it starts from the moment of
        // the hit.
        cooldownInfos.Add(t_NewInfo);
        avatar.ApplyDebuff(debuffPrefab, Networkavatar);
    }
}
