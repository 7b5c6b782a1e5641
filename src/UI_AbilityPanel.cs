using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The farm abilities the player has equipped, one element each (shown beside the stats panel).
/// Clicking an ability marks it and shows its tooltip with the tier reached and the experience
/// towards the next tier.
/// </summary>
public class UI_AbilityPanel : UIBase, IUIPlayerSettable
{
    public RectTransform contentsZone;
    public UI_FarmElement elementPrefab;
    public RectTransform tooltipPosition;
    public TextMeshProUGUI emptyText;

    public UI_FarmElement SelectedElement { get; private set; }

    private FarmAbilityController abilityController;
    private readonly List<UI_FarmElement> elements = new List<UI_FarmElement>();

    public void Connect(GameObject playerObject)
    {
        abilityController = playerObject.GetComponent<FarmAbilityController>();
    }

    public void Disconnect()
    {
        abilityController = null;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        Refresh();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearElements();
    }

    public void Refresh()
    {
        ClearElements();
        if (abilityController && elementPrefab && contentsZone)
        {
            foreach (var info in abilityController.equipped)
            {
                FarmAbility prefab = FarmAbilityDatabase.FindAbilityPrefab(info.id);
                if (!prefab)
                {
                    continue;
                }

                UI_FarmElement element = Instantiate(elementPrefab, contentsZone);
                element.gameObject.SetActive(true);
                element.Initialize(prefab);
                if (element.image)
                {
                    element.image.sprite = prefab.icon;
                }

                element.OnClicked += HandleElementClicked;
                elements.Add(element);
            }
        }

        if (emptyText)
        {
            emptyText.gameObject.SetActive(elements.Count == 0);
        }

        if (elements.Count > 0)
        {
            defaultSelectable = elements[0].gameObject;
        }
    }

    /// <summary>
    /// The tooltip data of an equipped ability: its tier and the experience saved for it, out of
    /// what the next tier needs (the last tier's own amount at the top tier).
    /// </summary>
    public AbilityTooltip GetTooltipData(FarmAbility prefab)
    {
        int exp = SaveManager.Current != null ? SaveManager.Current.GetInt($"FarmAbility{prefab.id}Exp", 0) : 0;
        int tier = prefab.GetTier(exp);
        int nextTier = Mathf.Min(tier + 1, prefab.expByTier.Length - 1);
        int maxExp = prefab.expByTier.Length > 0 ? prefab.expByTier[Mathf.Max(0, nextTier)] : 0;
        return new AbilityTooltip(prefab.id, tier, exp, maxExp);
    }

    private void HandleElementClicked(UI_FarmElement element)
    {
        if (SelectedElement && SelectedElement != element)
        {
            SelectedElement.DeselectAbility();
        }

        SelectedElement = element;
        element.SelectAbility();

        if (element.prefab)
        {
            var tooltip = UIManager.Instance.GetElement<UI_FarmAbilityTooltip>();
            tooltip.Open(element, element.transform as RectTransform, Vector2.zero, GetTooltipData(element.prefab));
            if (tooltipPosition)
            {
                tooltip.AttachToUITarget(tooltipPosition);
            }
        }
    }

    private void ClearElements()
    {
        foreach (var element in elements)
        {
            if (element)
            {
                element.OnClicked -= HandleElementClicked;
                Destroy(element.gameObject);
            }
        }

        elements.Clear();
        SelectedElement = null;
    }
}
