using System;
using UnityEngine;

/// <summary>
/// Reads a unit's stats for the stat panels: HookStat turns a stat row's id into the text it
/// shows, with the sign that colours it and whether the unit has the stat at all. Ids that are
/// not one of the composed rows below are read as custom stats of that name.
/// </summary>
public class AvatarStatsHooker : MonoBehaviour
{
    public enum EStatValueSign
    {
        None,
        Positive,
        Negative,
    }

    [Serializable]
    public class StatCategory
    {
        public string categoryName = "";
        // Custom stats of the category; it shows when any of them is not zero.
        public string[] statIDs = new string[0];
        public bool alwaysShow;
    }

    [Header("Categories")]
    public StatCategory[] categories = new StatCategory[0];

    private UnitAvatar avatar;

    private UnitAvatar Avatar
    {
        get
        {
            if (!avatar)
            {
                avatar = GetComponent<UnitAvatar>();
            }
            return avatar;
        }
    }

    private void Awake()
    {
        avatar = GetComponent<UnitAvatar>();
    }

    public int GetCustomStatUnsafe(string id)
    {
        return Avatar ? Avatar.GetCustomStatUnsafe(id) : 0;
    }

    public bool HasStat(string id)
    {
        HookStat(id, out _, out bool hasStat);
        return hasStat;
    }

    /// <summary>
    /// A category shows when it is set to always show or one of its stats is not zero. A category
    /// not listed here is a synergy: it shows while that combo effect is active on the unit.
    /// </summary>
    public bool HasCategory(string categoryName)
    {
        if (string.IsNullOrEmpty(categoryName) || !Avatar)
        {
            return false;
        }

        foreach (StatCategory category in categories)
        {
            if (category == null || category.categoryName != categoryName)
            {
                continue;
            }

            if (category.alwaysShow)
            {
                return true;
            }

            foreach (string statID in category.statIDs)
            {
                if (Avatar.GetCustomStat(statID) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        if (Avatar.Inventory)
        {
            ComboEffectBase combo = Avatar.Inventory.FindComboEffect(categoryName);
            return combo && combo.isEnabled && combo.lastAppliedComboEffectCount > 0;
        }

        return false;
    }

    /// <summary>
    /// The text a stat row shows. Percent rows end in "%"; plain custom stats are whole numbers.
    /// </summary>
    public string HookStat(string id, out EStatValueSign sign, out bool hasStat)
    {
        sign = EStatValueSign.None;
        hasStat = false;

        UnitAvatar unit = Avatar;
        if (!unit || string.IsNullOrEmpty(id))
        {
            return "-";
        }

        switch (id)
        {
            case "HP":
                hasStat = true;
                return $"{Mathf.CeilToInt(unit.hp)}/{Mathf.CeilToInt(unit.MaxHp)}";
            case "MAX_HP":
                hasStat = true;
                return Mathf.CeilToInt(unit.MaxHp).ToString();
            case "FINAL_HP":
                return Percent(unit.finalMaxHp, out sign, out hasStat, true);
            case "MP":
                hasStat = true;
                return $"{unit.mp}/{unit.MaxMp - unit.reservedMp}";
            case "MAX_MP":
                hasStat = true;
                return unit.MaxMp.ToString();
            case "RESERVED_MP":
                return Whole(unit.reservedMp, out sign, out hasStat);
            case "FINAL_MP":
                return Percent(unit.GetCustomStat(ECustomStat.FinalMP), out sign, out hasStat, true);
            case "DEFENSE":
                return Whole(unit.GetCustomStat(ECustomStat.DamageReduction), out sign, out hasStat);
            case "DAMAGE_REDUCTION":
            {
                // The share of a hit the defense takes away, as the damage formula computes it.
                float reduction = UnitAvatar.GetDamageReduction(100f, unit.GetCustomStat(ECustomStat.DamageReduction));
                return Percent(Mathf.Min(reduction, 100f), out sign, out hasStat, false);
            }
            case "LUCK":
                return Whole(unit.GetCustomStat(ECustomStat.Luck), out sign, out hasStat);
            case "MAGICCHANCE":
                return Percent(unit.GetCustomStat(ECustomStat.Luck) / 100f, out sign, out hasStat, false);
            case "EVASION":
                return Whole(unit.GetCustomStat(ECustomStat.Evasion), out sign, out hasStat);
            case "EVASION_PERCENT":
            {
                // Same curve as the evasion roll: 80·ln(e/6200+1), capped at 10000 evasion.
                float evasion = Mathf.Min(unit.GetCustomStat(ECustomStat.Evasion), 10000f);
                float percent = 100f * Mathf.Log(evasion / 6200f + 1f) * 0.8f + unit.GetCustomStatUnsafe("ABSOLUTEEVASION");
                return Percent(Mathf.Max(0f, percent), out sign, out hasStat, false);
            }
            case "ATTACK_SPEED":
                return Percent(unit.GetBonusAttackSpeed(), out sign, out hasStat, true);
            case "MOVE_SPEED":
                hasStat = true;
                return (unit.moveSpeed * unit.GetMoveSpeedMultiplier()).ToString("0.#");
            case "CROSSBOWRELOADSPEED":
            case "CROSSBOWFIRESPEED":
            {
                // A speed factor in percent: 100% is the weapon's own speed.
                int bonus = unit.GetCustomStatUnsafe(id);
                sign = SignOf(bonus);
                hasStat = bonus != 0;
                return $"{100 + bonus}%";
            }
        }

        string elementalKey = ElementalKey(id, out string part);
        if (elementalKey != null)
        {
            switch (part)
            {
                case "BASE":
                    return Whole(unit.GetCustomBaseStatUnsafe(elementalKey), out sign, out hasStat);
                case "AMP":
                    return Percent(unit.GetCustomStatAmpUnsafe(elementalKey), out sign, out hasStat, true);
                default:
                    return Whole(unit.GetCustomStatUnsafe(elementalKey), out sign, out hasStat);
            }
        }

        // Any other id is a custom stat; "MOVE_SPEED_BONUS" also matches "MOVESPEEDBONUS".
        string key = id.ToUpperInvariant();
        int value = unit.GetCustomStatUnsafe(key);
        if (value == 0 && key.Contains("_"))
        {
            value = unit.GetCustomStatUnsafe(key.Replace("_", ""));
        }

        return Whole(value, out sign, out hasStat);
    }

    /// <summary>
    /// "PHYSICAL_DAMAGE", "FIRE_DAMAGE_BASE", "ICE_DAMAGE_AMP"… give the stat key of the element
    /// and which part of it the row shows; other ids give null.
    /// </summary>
    private static string ElementalKey(string id, out string part)
    {
        part = "";
        string[] elements = { "PHYSICAL", "FIRE", "ICE", "LIGHTNING" };
        foreach (string element in elements)
        {
            string head = element + "_DAMAGE";
            if (id == head)
            {
                return element + "DAMAGE";
            }
            if (id.StartsWith(head + "_"))
            {
                part = id.Substring(head.Length + 1);
                return element + "DAMAGE";
            }
        }

        return null;
    }

    private static EStatValueSign SignOf(float value)
    {
        if (value > 0f)
            return EStatValueSign.Positive;
        if (value < 0f)
            return EStatValueSign.Negative;
        return EStatValueSign.None;
    }

    private static string Whole(int value, out EStatValueSign sign, out bool hasStat)
    {
        sign = SignOf(value);
        hasStat = value != 0;
        return value.ToString();
    }

    private static string Percent(float value, out EStatValueSign sign, out bool hasStat, bool showPlus)
    {
        sign = SignOf(value);
        hasStat = Mathf.Abs(value) > float.Epsilon;
        string text = value.ToString("0.#") + "%";
        return showPlus && value > 0f ? "+" + text : text;
    }
}
