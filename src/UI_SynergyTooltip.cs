using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tooltip of a synergy (a category's combo effect): the category's icon and name, the combo count
/// reached, the default effect and every tier of the combo, the reached ones in full colour.
/// </summary>
public class UI_SynergyTooltip : UI_BaseTooltip
{
    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI comboCountText;
    public TextMeshProUGUI defaultEffectText;
    public TextMeshProUGUI effectText;

    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);

        if (!(data is SynergyTooltipData synergy) || synergy.itemCategory == null)
        {
            return;
        }

        ItemCategoryEntity category = synergy.itemCategory;
        if (iconImage)
        {
            iconImage.sprite = category.categoryIcon;
        }

        if (nameText)
        {
            nameText.text = category.categoryName.ToString();
        }

        if (comboCountText)
        {
            comboCountText.text = $"×{synergy.comboCount}";
        }

        ComboEffectBase combo = synergy.comboEffectInstance;
        if (!combo && category.comboEffectPrefab)
        {
            combo = category.comboEffectPrefab.GetComponent<ComboEffectBase>();
        }

        PlayerAvatar observer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        if (defaultEffectText)
        {
            defaultEffectText.text = combo ? combo.GetDefaultEffectString() : "";
            defaultEffectText.gameObject.SetActive(defaultEffectText.text != "");
        }

        if (effectText)
        {
            effectText.text = combo ? combo.BuildEffectText(observer, synergy.comboCount, true) : "";
        }
    }
}
