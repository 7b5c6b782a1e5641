using UnityEngine;

/// <summary>
/// One status (a stat change such as "MAX_MP/20") held by a buff, a charm, a miracle or a unit.
/// It is given a target, then applied and removed; applying adds Value to the target's custom stat
/// named by the entity (or changes max HP / max MP for those statuses), removing takes exactly
/// that back, so apply and remove always come in pairs and neither happens twice.
/// </summary>
public class StatusInstance
{
    public StatusEntity Entity { get; private set; }

    public string ID => Entity ? Entity.id : "";

    public int Value { get; private set; }

    private UnitAvatar target;

    // What was applied, so RemoveStatus takes back exactly that even if the value changed since.
    private UnitAvatar appliedTarget;
    private int appliedValue;
    private bool appliedKeepHpRatio;
    private bool isApplied;

    public StatusInstance(StatusEntity entity, int value)
    {
        Entity = entity;
        Value = value;
    }

    #region Target

    public void SetTarget(UnitAvatar target)
    {
        // Moving to another unit takes the status off the old one first.
        if (isApplied && appliedTarget != target)
        {
            RemoveStatus();
        }
        this.target = target;
    }

    public void ClearTarget()
    {
        RemoveStatus();
        target = null;
    }

    /// <summary>Changes the value; an applied status is re-applied with it.</summary>
    public void SetValue(int value)
    {
        if (isApplied)
        {
            bool keepHpRatio = appliedKeepHpRatio;
            RemoveStatus();
            Value = value;
            ApplyStatus(keepHpRatio);
        }
        else
        {
            Value = value;
        }
    }

    #endregion

    #region Apply

    /// <summary>
    /// Adds the status to the target. keepHpRatio matters for max HP statuses: the target's HP is
    /// scaled with its max HP (lasting gains), or left as it is (buffs).
    /// </summary>
    public void ApplyStatus(bool keepHpRatio = false)
    {
        if (isApplied || !target || Entity == null)
        {
            return;
        }

        isApplied = true;
        appliedTarget = target;
        appliedValue = Value;
        appliedKeepHpRatio = keepHpRatio;

        Change(appliedTarget, appliedValue, keepHpRatio);
    }

    public void RemoveStatus()
    {
        if (!isApplied)
        {
            return;
        }

        isApplied = false;
        if (appliedTarget)
        {
            Change(appliedTarget, -appliedValue, appliedKeepHpRatio);
        }
        appliedTarget = null;
        appliedValue = 0;
    }

    private void Change(UnitAvatar unit, int amount, bool keepHpRatio)
    {
        switch (Entity.CustomStat.ToUpperInvariant())
        {
            case "MAX_HP":
                unit.AddMaxHp(amount, keepHpRatio);
                break;
            case "MAX_HP_NORATIO":
                unit.AddMaxHp(amount, false);
                break;
            case "MAX_HP_PERCENT":
                unit.AddMaxHpPercent(amount, keepHpRatio);
                break;
            case "MAX_MP":
                unit.AddMaxMp(amount);
                break;
            // Inventory orbs and shops sell grid slots; the shrine orb a slot every few levels.
            case "INVENTORY_SLOT":
                if (unit.Inventory)
                {
                    unit.Inventory.AddStorage((short)amount);
                }
                break;
            // A costume or passive that carries a sub bag, or lets tablets be engraved.
            case "SUB_BAG":
                if (unit.Inventory)
                {
                    unit.Inventory.ServerAddSubBagStorage((sbyte)amount);
                }
                break;
            case "TABLET_ENGRAVING":
                if (unit.Inventory)
                {
                    unit.Inventory.tabletEngravingCount += amount;
                }
                break;
            case "LEVEL_UP_INVENTORY_SLOT":
                if (unit.TryGetComponent(out LevelController levelController))
                {
                    levelController.inventoryBonus += amount;
                }
                break;
            default:
                unit.AddCustomStat(Entity.CustomStat, amount);
                break;
        }
    }

    #endregion

    #region Text

    /// <summary>The form StatusDatabase.CreateStatusEntity reads back: "ID/value".</summary>
    public string ToMetadata()
    {
        return $"{ID}/{Value}";
    }

    public string ToNameString(bool useColor = false, bool useSprite = false)
    {
        string name = Entity != null ? Entity.aName.ToString() : "";
        if (string.IsNullOrEmpty(name))
        {
            name = ID;
        }

        if (useSprite)
        {
            name = $"<sprite=\"Keyword\" name={ID}>{name}";
        }

        if (useColor)
        {
            // The keyword of the same id gives the name its colour.
            KeywordEntity keyword = KeywordDatabase.GetEntity(ID);
            Color color = keyword ? keyword.textColor : Color.white;
            name = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{name}</color>";
        }

        return name;
    }

    /// <summary>The shown value: Value / divideForDisplay, at most one decimal, then the symbol ("1.5%").</summary>
    public string ValueToString(bool useColor, bool includeSign = true)
    {
        return ValueToString(useColor, includeSign, Value >= 0 ? Charm_Basic.GetPositiveColor() : Charm_Basic.GetNegativeColor());
    }

    private string ValueToString(bool useColor, bool includeSign, Color color)
    {
        int divide = Entity != null && Entity.divideForDisplay != 0 ? Entity.divideForDisplay : 1;
        string symbol = Entity != null ? Entity.symbol : "";

        string text = ((float)Value / divide).ToString("0.#") + symbol;
        if (includeSign && Value >= 0)
        {
            text = "+" + text;
        }

        if (useColor)
        {
            text = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>";
        }

        return text;
    }

    public string ToValueString()
    {
        return ValueToString(false, true);
    }

    public string ToSimpleString(bool includeValue)
    {
        return includeValue ? $"{ToNameString()} {ToValueString()}" : ToNameString();
    }

    /// <summary>"Name +value", or "+value Name" with valueFirst.</summary>
    public string ToString(bool useColor, bool useSprite, bool includeSign, bool valueFirst = false)
    {
        string name = ToNameString(false, useSprite);
        string value = ValueToString(useColor, includeSign);
        return valueFirst ? $"{value} {name}" : $"{name} {value}";
    }

    /// <summary>"Name +value" with the value in the given colour (when useColor).</summary>
    public string ToString(bool useColor, bool useSprite, bool includeSign, Color valueColor)
    {
        return $"{ToNameString(false, useSprite)} {ValueToString(useColor, includeSign, valueColor)}";
    }

    public override string ToString()
    {
        return ToString(false, false, true);
    }

    #endregion
}
