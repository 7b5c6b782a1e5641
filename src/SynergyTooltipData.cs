/*
 * Holds a tooltip's combo count, item category and combo effect instance; its Name and Context are
 * always empty strings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using Febucci.UI;

public class SynergyTooltipData : ITooltip
{
    public int comboCount;
    public ItemCategoryEntity itemCategory;
    public ComboEffectBase comboEffectInstance;

    public string Name => "";
    public string Context => "";

    public bool showDropBonus = true;
}
