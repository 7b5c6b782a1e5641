using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The journal's weapon tab: one icon per base weapon, shown as unknown until its unlock switch
/// (a destiny switch; none means always known) is on. Selecting a known weapon shows its tooltip.
/// </summary>
public class UI_JournalContent_Weapon : MonoBehaviour
{
    /// <summary>
    /// A base weapon and the destiny switch that unlocks it ("" when it is always unlocked).
    /// </summary>
    [Serializable]
    public class BaseWeaponData
    {
        public WeaponEntity weaponEntity;
        public string unlockKey = "";

        public bool IsUnlocked => string.IsNullOrEmpty(unlockKey) || SwitchManager.GetDestinySwitch(unlockKey);
    }

    [HideInInspector]
    public UI_JournalPanel parentPanel;

    public List<BaseWeaponData> baseWeaponDatas = new List<BaseWeaponData>();

    public RectTransform contentsContainer;
    public UI_WeaponIcon iconPrefab;
    public Sprite unknownWeaponSprite;
    public RectTransform tooltipAnchor;

    private readonly List<UI_WeaponIcon> icons = new List<UI_WeaponIcon>();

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

    public void RefreshWeapons()
    {
        Clear();

        foreach (BaseWeaponData data in baseWeaponDatas)
        {
            if (data == null || !data.weaponEntity)
            {
                continue;
            }

            UI_WeaponIcon icon = Instantiate(iconPrefab, contentsContainer);
            icon.gameObject.SetActive(true);
            if (data.IsUnlocked)
            {
                icon.SetWeapon(data.weaponEntity);
                icon.OnSelected += OpenTooltip;
            }
            else
            {
                icon.SetWeaponToUnknown(unknownWeaponSprite);
            }

            icons.Add(icon);
        }

        if (icons.Count > 0 && parentPanel)
        {
            parentPanel.defaultSelectable = icons[0].gameObject;
        }
    }

    private void OpenTooltip(UI_WeaponIcon icon)
    {
        if (!icon.Entity)
        {
            return;
        }

        var tooltip = UIManager.Instance.GetElement<UI_WeaponTooltip>();
        tooltip.Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Entity);
        if (tooltipAnchor)
        {
            tooltip.AttachToUITarget(tooltipAnchor);
        }
    }

    private void Clear()
    {
        foreach (UI_WeaponIcon icon in icons)
        {
            if (icon)
            {
                icon.OnSelected -= OpenTooltip;
                Destroy(icon.gameObject);
            }
        }

        icons.Clear();
    }
}
