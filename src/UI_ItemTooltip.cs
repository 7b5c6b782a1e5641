using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tooltip of the items that are neither charms nor stone tablets (potions, food, scrolls,
/// throwing weapons, unidentified items, misc): icon, name in its rarity colour, the
/// "[rarity type]" line, quantity, flavour text and what the item does, with the price and the
/// guides a caller switches on after Open.
/// </summary>
public class UI_ItemTooltip : UI_BaseTooltip
{
    [Header("Info")]
    public Image iconImage;
    public TMP_Text nameText;
    public TMP_Text typeText;
    public TMP_Text quantityText;
    public TMP_Text flavorText;
    public TMP_Text effectText;

    [Header("Price")]
    public RectTransform priceWrapper;
    public TMP_Text priceText;

    [Header("Identify")]
    public RectTransform identifyCostWrapper;
    public TMP_Text identifyCostText;

    [Header("Guides")]
    public RectTransform sellGuide;
    public RectTransform throwGuide;
    public RectTransform interactionGuide;

    [Header("Text")]
    public LocalizedString quantityString = new LocalizedString("UI_ItemTooltip_Quantity");
    public string effectLineStart = "- ";
    public string effectLineEnd = "";

    /// <summary>
    /// The item shown now (null for data that is not an item).
    /// </summary>
    public ItemEntity CurrentEntity { get; private set; }

    public int CurrentQuantity { get; private set; }

    // Set by ShowIdentifyCost before Open, used by that Open only.
    private bool showIdentifyCost;

    /// <summary>
    /// Guides are reset here, so the caller switches them on after Open; the identify cost is
    /// asked for before Open and cleared after it.
    /// </summary>
    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);

        SetActive(sellGuide, false);
        SetActive(throwGuide, false);
        SetActive(interactionGuide, false);

        UpdateData(data);

        if (showIdentifyCost && CurrentEntity)
        {
            SetActive(identifyCostWrapper, true);
            SetText(identifyCostText, ItemDatabase.GetIdentifyCost(CurrentEntity).ToString());
        }
        else
        {
            SetActive(identifyCostWrapper, false);
        }

        showIdentifyCost = false;
    }

    private void UpdateData(ITooltip data)
    {
        CurrentEntity = null;
        CurrentQuantity = 0;
        string name = data != null ? data.Name : "";
        string context = data != null ? data.Context : "";

        switch (data)
        {
            case NewItemOwnInstance instance:
                CurrentEntity = instance.Entity;
                CurrentQuantity = instance.Quantity;
                break;
            case ItemMetadata metadata:
                CurrentEntity = ItemDatabase.FindItemById(metadata.entityID);
                CurrentQuantity = metadata.quantity;
                break;
            case ItemEntity entity:
                CurrentEntity = entity;
                CurrentQuantity = 1;
                break;
        }

        if (CurrentEntity)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = CurrentEntity.Name;
            }

            if (string.IsNullOrEmpty(context))
            {
                context = CurrentEntity.Context;
            }
        }

        SetText(nameText, KeywordDatabase.Convert(name));
        SetText(flavorText, KeywordDatabase.Convert(context));
        if (flavorText)
        {
            flavorText.gameObject.SetActive(!string.IsNullOrEmpty(flavorText.text));
        }

        if (!CurrentEntity)
        {
            SetText(typeText, "");
            SetText(quantityText, "");
            SetText(effectText, "");
            if (effectText)
            {
                effectText.gameObject.SetActive(false);
            }
            return;
        }

        if (nameText)
        {
            nameText.color = ItemDatabase.GetColorViaItemRarity(CurrentEntity.rarity);
        }

        SetText(typeText, $"[{ItemDatabase.GetItemRarityName(CurrentEntity.rarity)} {ItemDatabase.GetItemTypeString(CurrentEntity.type)}]");

        if (iconImage)
        {
            iconImage.sprite = CurrentEntity.Icon;
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        }

        // The quantity shows for stacks, or with its maximum for items that show it.
        string quantity = "";
        if (CurrentEntity.showMaxQuantity)
        {
            quantity = $"{CurrentQuantity}/{ItemDatabase.MaxStackCount(CurrentEntity.type)}";
        }
        else if (CurrentQuantity > 1)
        {
            quantity = CurrentQuantity.ToString();
        }

        string quantityLabel = quantityString.ToString();
        if (quantity != "" && !string.IsNullOrEmpty(quantityLabel))
        {
            quantity = $"{quantityLabel} {quantity}";
        }
        SetText(quantityText, quantity);
        if (quantityText)
        {
            quantityText.gameObject.SetActive(quantity != "");
        }

        string effect = GetEffectString(CurrentEntity);
        SetText(effectText, effect);
        if (effectText)
        {
            effectText.gameObject.SetActive(!string.IsNullOrEmpty(effect));
        }
    }

    /// <summary>
    /// What the item does: the lines of the potion effect on its prefab, if any.
    /// </summary>
    private string GetEffectString(ItemEntity entity)
    {
        if (!entity.resourcePrefab)
        {
            return "";
        }

        var potionEffect = entity.resourcePrefab.GetComponent<PotionEffect>();
        if (potionEffect)
        {
            return KeywordDatabase.Convert(potionEffect.GetEffectString(effectLineStart, effectLineEnd));
        }

        return "";
    }

    /// <summary>
    /// Price and identify cost are cleared on close, so ShowPrice is called for every opening.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        SetActive(priceWrapper, false);
        SetActive(identifyCostWrapper, false);
        CurrentEntity = null;
    }

    public void ShowPrice(string price)
    {
        SetActive(priceWrapper, true);
        SetText(priceText, price);
    }

    /// <summary>
    /// Called before Open: the next Open shows what identifying the item costs.
    /// </summary>
    public void ShowIdentifyCost()
    {
        showIdentifyCost = true;
    }

    public void ActivateSellGuide()
    {
        SetActive(sellGuide, true);
    }

    public void ActivateThrowGuide()
    {
        SetActive(throwGuide, true);
    }

    public void ActivateInteractionGuide()
    {
        SetActive(interactionGuide, true);
    }

    private static void SetActive(Component target, bool value)
    {
        if (target)
        {
            target.gameObject.SetActive(value);
        }
    }

    private static void SetText(TMP_Text target, string value)
    {
        if (target)
        {
            target.text = value;
        }
    }
}
