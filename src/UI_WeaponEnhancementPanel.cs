using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The anvil's panel: the enhanced weapons the player may turn the equipped weapon into. A forge
/// (Anvil) offers its seeded choices (rerolled for a die); without one (the training school, the
/// dev command) every enhancement of the weapon is offered. Picking one equips it, plays the
/// anvil's sound, marks the forge as used and closes the panel.
/// </summary>
public class UI_WeaponEnhancementPanel : UIBase, IUIPlayerSettable
{
    [Header("List")]
    public RectTransform listContainer;
    public UI_WeaponIcon weaponIconPrefab;
    public RectTransform tooltipPosition;
    public GameObject emptyMessage;

    [Header("Current Weapon")]
    public UI_WeaponIcon currentWeaponIcon;

    [Header("Reroll")]
    public Button rerollButton;
    public TextMeshProUGUI rerollDiceText;

    [Header("Message")]
    public LocalizedString noWeaponMessage = new LocalizedString("UI_WeaponEnhancementPanel_NoWeapon");

    public Anvil CurrentAnvil { get; private set; }
    public IAnvilSound CurrentSound { get; private set; }

    /// <summary>
    /// The enhancements offered now, in the order shown.
    /// </summary>
    public List<EnhancementMetadata> Offered { get; } = new List<EnhancementMetadata>();

    private PlayerAvatar playerAvatar;
    private readonly List<UI_WeaponIcon> icons = new List<UI_WeaponIcon>();

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
        playerAvatar = null;
    }

    protected override void Awake()
    {
        base.Awake();
        if (rerollButton)
        {
            rerollButton.onClick.AddListener(Reroll);
        }
    }

    /// <summary>
    /// Opens for a forge (its seeded choices) or, with a null forge, for every enhancement of the
    /// equipped weapon; sound plays when a weapon is picked.
    /// </summary>
    public void Open(Anvil anvil, IAnvilSound sound)
    {
        CurrentAnvil = anvil;
        CurrentSound = sound;
        if (IsOpened)
        {
            UpdateList();
        }
        else
        {
            Open();
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();

        // A plain Open (dev command) offers the training list.
        UpdateList();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearIcons();
        CurrentAnvil = null;
        CurrentSound = null;
    }

    private WeaponControllerSimple WeaponController => playerAvatar ? playerAvatar.GetComponent<WeaponControllerSimple>() : null;

    /// <summary>
    /// Builds the list again (the forge's list was rerolled, or the weapon changed).
    /// </summary>
    public void UpdateList()
    {
        ClearIcons();
        Offered.Clear();

        var weaponController = WeaponController;
        WeaponSimple current = weaponController ? weaponController.currentWeapon : null;
        if (currentWeaponIcon)
        {
            currentWeaponIcon.SetWeapon(current);
        }

        if (CurrentAnvil)
        {
            foreach (var enhancement in CurrentAnvil.localWeaponList)
            {
                if (enhancement != null && enhancement.enabled && enhancement.enhanced)
                {
                    Offered.Add(enhancement);
                }
            }
        }
        else if (current)
        {
            var all = WeaponDatabase.GetWeaponEnhancements(current.entityId);
            if (all != null)
            {
                foreach (var enhancement in all)
                {
                    if (enhancement != null && enhancement.enabled && enhancement.enhanced)
                    {
                        Offered.Add(enhancement);
                    }
                }
            }
        }

        foreach (var enhancement in Offered)
        {
            if (!weaponIconPrefab || !listContainer)
            {
                break;
            }

            UI_WeaponIcon icon = Instantiate(weaponIconPrefab, listContainer);
            icon.gameObject.SetActive(true);
            icon.SetWeapon(enhancement.enhanced);
            icon.OnSelected += OpenTooltip;

            EnhancementMetadata captured = enhancement;
            if (icon.TryGetComponent(out Button button))
            {
                button.onClick.AddListener(() => Enhance(captured));
            }

            icons.Add(icon);
        }

        if (emptyMessage)
        {
            emptyMessage.SetActive(Offered.Count == 0);
        }

        if (icons.Count > 0)
        {
            defaultSelectable = icons[0].gameObject;
            if (IsOpened)
            {
                DoControlSelection(defaultSelectable);
            }
        }

        UpdateReroll();
    }

    private void UpdateReroll()
    {
        bool canReroll = CurrentAnvil && playerAvatar && playerAvatar.rerollDice > 0;
        if (rerollButton)
        {
            rerollButton.gameObject.SetActive(CurrentAnvil);
            rerollButton.interactable = canReroll;
        }

        if (rerollDiceText)
        {
            rerollDiceText.text = playerAvatar ? playerAvatar.rerollDice.ToString() : "0";
        }
    }

    /// <summary>
    /// Turns the equipped weapon into the chosen enhancement.
    /// </summary>
    public void Enhance(EnhancementMetadata enhancement)
    {
        var weaponController = WeaponController;
        if (enhancement == null || !enhancement.enhanced || !weaponController || !weaponController.currentWeapon)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(noWeaponMessage.ToString(), 3f);
            return;
        }

        weaponController.EquipWeapon(false, enhancement.enhanced.id, true);
        CurrentSound?.PlayEnhanceSound();
        if (CurrentAnvil)
        {
            CurrentAnvil.EnhanceClient();
        }

        Close();
    }

    /// <summary>
    /// A forge's choices are rolled again for one die.
    /// </summary>
    public void Reroll()
    {
        if (!CurrentAnvil || !playerAvatar || playerAvatar.rerollDice <= 0)
        {
            return;
        }

        playerAvatar.AddDice(-1);
        // Anvil.Reroll rebuilds its list and calls UpdateList.
        CurrentAnvil.Reroll(playerAvatar);
    }

    private void OpenTooltip(UI_WeaponIcon icon)
    {
        if (!icon.Entity)
        {
            return;
        }

        var tooltip = UIManager.Instance.GetElement<UI_WeaponTooltip>();
        tooltip.Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Entity);
        if (tooltipPosition)
        {
            tooltip.AttachToUITarget(tooltipPosition);
        }
    }

    private void ClearIcons()
    {
        foreach (var icon in icons)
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
