/*
 * Each Open rebuilds the icon list from the given items and opens the panel once at least one icon
 * exists, with the first icon as the default selection. Both Open and OnClosed destroy the earlier
 * icons, so they never pile up across calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the items a clear has just unlocked (a costume's clear rewards), one icon each with its
/// tooltip; the confirm button closes it. With nothing to show it does not open.
/// </summary>
public class UI_UnlockItemPanel : UIBase
{
    public RectTransform contentsZone;
    public UI_ItemIcon iconPrefab;
    public RectTransform tooltipPosition;
    public Button confirmButton;

    private readonly List<UI_ItemIcon> icons = new List<UI_ItemIcon>();

    protected override void Awake()
    {
        base.Awake();
        if (confirmButton)
        {
            confirmButton.onClick.AddListener(Close);
        }
    }

    public void Open(ItemEntity[] items)
    {
        // Clearing first makes a second Open replace the shown icons rather than add to them.
        ClearIcons();
        if (items == null)
        {
            return;
        }

        foreach (var item in items)
        {
            // Null items are skipped, and without the prefab or the zone no icon is built at all.
            if (!item || !iconPrefab || !contentsZone)
            {
                continue;
            }

            UI_ItemIcon icon = Instantiate(iconPrefab, contentsZone);
            icon.gameObject.SetActive(true);
            icon.SetItem(new ItemMetadata(-1, item.id, 1));
            icon.tooltipPosition = tooltipPosition;
            icons.Add(icon);
        }

        if (icons.Count == 0)
        {
            return;
        }

        defaultSelectable = icons[0].gameObject;
        // If the panel is already open, only the focus moves to the new first icon; otherwise it
        // opens with defaultSelectable already set.
        if (IsOpened)
        {
            DoControlSelection(defaultSelectable);
        }
        else
        {
            Open();
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearIcons();
    }

    private void ClearIcons()
    {
        foreach (var icon in icons)
        {
            if (icon)
            {
                Destroy(icon.gameObject);
            }
        }

        icons.Clear();
    }
}
