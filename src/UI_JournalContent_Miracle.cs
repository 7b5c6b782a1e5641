/*
 * Fills the journal's miracle tab with one icon per database miracle except the Prologue tier, and
 * makes the first icon the panel's default selectable. Icons are rebuilt on each refresh and
 * destroyed on disable or cleanup.
 */
using System.Collections.Generic;
using UnityEngine;

public class UI_JournalContent_Miracle : MonoBehaviour
{
    [HideInInspector]
    public UI_JournalPanel parentPanel;

    private List<UI_MiracleIcon> icons = new List<UI_MiracleIcon>();

    public RectTransform contentsContainer;
    public UI_MiracleIcon iconPrefab;
    public Sprite unknownMiracleSprite;
    public RectTransform tooltipAnchor;

    private void OnDisable()
    {
        Clear();
    }

    public void Initialize(UI_JournalPanel parentPanel)
    {
        this.parentPanel = parentPanel;
    }

    public void Cleanup()
    {
        Clear();
    }

    public void RefreshMiracles()
    {
        Clear();

        foreach(var miracle in MiracleDatabase.GetAll())
        {
            if (miracle.tier == Miracle.ETier.Prologue) 
                continue;

            var icon = GameObject.Instantiate(iconPrefab, contentsContainer);
            icon.SetMiracle(miracle);
            // Every icon shares one tooltip anchor.
            icon.tooltipPosition = tooltipAnchor;
            icons.Add(icon);
        }

        if (icons.Count > 0)
        {
            // Requires Initialize first, because parentPanel is dereferenced here.
            parentPanel.defaultSelectable = icons[0].gameObject;
        }
    }

    void Clear()
    {
        foreach(var icon in icons)
        {
            Destroy(icon.gameObject);
        }
        icons.Clear();
    }
}
