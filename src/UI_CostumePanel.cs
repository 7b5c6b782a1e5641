/*
 * Opening builds one UI_CostumeListElement for each listed costume from CostumeDatabase.GetAll. A
 * click equips the costume, selection shows its details, and the panel first shows the worn
 * costume or else the first one. Equip writes the costume id and its skin id to the save, marks
 * the panel as changed, pushes both to the connected player's network data and avatar, and moves
 * the equip cursor. Closing destroys the elements and icons, unsubscribes the handlers, saves once
 * if something changed and ignoreSave is not set, then clears both flags. WornCostumeID reads the
 * save directly, so UI_CharacterCustomizationPanel also relies on it.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The costume wardrobe: every costume that is not disabled or hidden, the locked ones as "???".
/// Selecting one shows its name, stats, default weapon and starting items; clicking an unlocked
/// one wears it (with its last chosen skin) and keeps it for the next runs. The save is written on
/// close unless the opener (the preset panel) saves by itself.
/// </summary>
public class UI_CostumePanel : UIBase, IUIPlayerSettable
{
    [Header("List")]
    public RectTransform listZone;
    public UI_CostumeListElement elementPrefab;

    [Header("Info")]
    public Image selectedIconImage;
    public TextMeshProUGUI selectedNameText;
    public TextMeshProUGUI selectedEffectText;
    public UI_WeaponIcon defaultWeaponIcon;
    public RectTransform startingItemZone;
    public UI_ItemIcon startingItemIconPrefab;

    /// <summary>
    /// Shown for 3 s when a locked costume is clicked.
    /// </summary>
    [Header("Message")]
    public LocalizedString lockedMessage = new LocalizedString("UI_CostumePanel_Locked");

    /// <summary>
    /// Set by an opener that saves by itself; cleared on close.
    /// </summary>
    [HideInInspector]
    public bool ignoreSave;

    public CostumeEntity SelectedCostume { get; private set; }

    private PlayerAvatar playerAvatar;
    private PlayerLocalDataStorage localDataStorage;
    private readonly List<UI_CostumeListElement> elements = new List<UI_CostumeListElement>();
    private readonly List<UI_ItemIcon> startingItemIcons = new List<UI_ItemIcon>();
    /// <summary>
    /// Set by any successful Equip while the panel is open, even one that re-equips the worn
    /// costume; OnClosed uses it to decide whether to save.
    /// </summary>
    private bool isChanged;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        localDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
    }

    public void Disconnect()
    {
        playerAvatar = null;
        localDataStorage = null;
    }

    public override bool MarksPlayerAsPreparing => true;

    /// <summary>
    /// Falls back to the "PinkRabbit" costume id when the save holds none.
    /// </summary>
    public static string WornCostumeID => SaveManager.Current.GetString("PlayerCostume", "PinkRabbit");

    public static bool IsAvailable(CostumeEntity costume)
    {
        // Default costumes are always available, and the DLC type depends on its ownership check.
        // Every other type, Hidden and Disabled included, depends on CostumeDatabase.IsUnlocked.
        switch (costume.costumeType)
        {
            case ECostumeUnlockType.Default:
                return true;
            case ECostumeUnlockType.Dungreed:
                return CostumeDatabase.IsDungreedDlcOwned(costume);
            default:
                return CostumeDatabase.IsUnlocked(costume.id);
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        isChanged = false;
        BuildList();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearList();
        ClearStartingItems();

        if (isChanged && !ignoreSave)
        {
            SaveManager.Save(true, false);
        }

        isChanged = false;
        ignoreSave = false;
    }

    private void BuildList()
    {
        ClearList();
        string worn = WornCostumeID;

        foreach (var costume in CostumeDatabase.GetAll())
        {
            // Disabled costumes are never listed, and Hidden ones only once unlocked. Other locked
            // costumes are listed but show as "???" in ShowInfo.
            if (!costume || costume.costumeType == ECostumeUnlockType.Disabled
                || (costume.costumeType == ECostumeUnlockType.Hidden && !CostumeDatabase.IsUnlocked(costume.id))
                || !elementPrefab || !listZone)
            {
                continue;
            }

            UI_CostumeListElement element = Instantiate(elementPrefab, listZone);
            element.gameObject.SetActive(true);
            element.Initialize(costume);
            element.SetEquipCursor(costume.id == worn);
            element.OnClicked += HandleElementClicked;
            element.OnSelected += HandleElementSelected;
            if (element.button)
            {
                element.button.onClick.AddListener(element.OnClick);
            }

            elements.Add(element);

            // The worn costume becomes the default selection and gets its details shown.
            if (costume.id == worn)
            {
                defaultSelectable = element.gameObject;
                ShowInfo(costume);
            }
        }

        // ClearList nulled SelectedCostume, so it stays null only when the worn costume is not in
        // the list; the first element is then shown instead.
        if (!SelectedCostume && elements.Count > 0)
        {
            defaultSelectable = elements[0].gameObject;
            ShowInfo(elements[0].Costume);
        }
    }

    private void HandleElementSelected(UI_CostumeListElement element)
    {
        ShowInfo(element.Costume);
    }

    private void HandleElementClicked(UI_CostumeListElement element)
    {
        Equip(element.Costume);
    }

    /// <summary>
    /// Wears an unlocked costume with its saved skin (the default skin when none is saved).
    /// </summary>
    public bool Equip(CostumeEntity costume)
    {
        if (!costume)
        {
            return false;
        }

        // A locked costume gets a 3 s system message instead, and the save is left untouched.
        if (!IsAvailable(costume))
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(lockedMessage.ToString(), 3f);
            return false;
        }

        string skinID = SaveManager.Current.GetString($"PlayerCostume_CurrentSkin_{costume.id}", "");
        // A saved skin id that does not resolve to a skin is replaced by the costume's default
        // skin, or by an empty id if it has none, and that result is written back.
        if (CostumeDatabase.GetCostumeSkinByID(skinID) == null)
        {
            var defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(costume.id);
            skinID = defaultSkin != null ? defaultSkin.skinID : "";
        }

        // The save is only updated in memory here; OnClosed writes it unless the opener set
        // ignoreSave.
        SaveManager.Current.SetString("PlayerCostume", costume.id);
        SaveManager.Current.SetString($"PlayerCostume_CurrentSkin_{costume.id}", skinID);
        isChanged = true;

        if (localDataStorage)
        {
            localDataStorage.NetworkdefaultCostume = costume.id;
            localDataStorage.NetworkdefaultCostumeSkin = skinID;
        }

        if (playerAvatar)
        {
            playerAvatar.EquipCostume(costume.id, skinID);
        }

        foreach (var element in elements)
        {
            // Moves the cursor to the element holding this exact costume and clears it everywhere
            // else.
            element.SetEquipCursor(element.Costume == costume);
        }

        ShowInfo(costume);
        return true;
    }

    private void ShowInfo(CostumeEntity costume)
    {
        SelectedCostume = costume;
        // Clearing first keeps the icons of the previous selection from piling up.
        ClearStartingItems();
        // An unavailable costume can still be selected but shows "???", with no icon, stats,
        // weapon or starting items.
        bool known = costume && IsAvailable(costume);

        if (selectedIconImage)
        {
            selectedIconImage.sprite = known ? costume.icon : null;
            selectedIconImage.enabled = known && costume.icon;
        }

        if (selectedNameText)
        {
            selectedNameText.text = known ? costume.aName.ToString() : "???";
        }

        if (selectedEffectText)
        {
            var builder = new StringBuilder();
            if (known)
            {
                foreach (string stat in costume.stats)
                {
                    var status = StatusDatabase.CreateStatusEntity(stat);
                    // A stat string that CreateStatusEntity turns into nothing is shown as it is.
                    builder.AppendLine(status != null ? status.ToString() : stat);
                }
            }

            // TrimEnd removes the newline left by the last AppendLine, and an unavailable costume
            // gets empty text.
            selectedEffectText.text = KeywordDatabase.Convert(builder.ToString().TrimEnd());
        }

        if (defaultWeaponIcon)
        {
            defaultWeaponIcon.SetWeapon(known ? costume.defaultWeapon : null);
        }

        if (known && startingItemIconPrefab && startingItemZone)
        {
            foreach (var item in costume.startingItems)
            {
                if (!item)
                {
                    continue;
                }

                UI_ItemIcon icon = Instantiate(startingItemIconPrefab, startingItemZone);
                icon.gameObject.SetActive(true);
                icon.SetItem(new ItemMetadata(-1, item.id, 1));
                startingItemIcons.Add(icon);
            }
        }
    }

    private void ClearStartingItems()
    {
        foreach (var icon in startingItemIcons)
        {
            if (icon)
            {
                Destroy(icon.gameObject);
            }
        }

        startingItemIcons.Clear();
    }

    private void ClearList()
    {
        foreach (var element in elements)
        {
            if (element)
            {
                // The handlers are removed before the element is destroyed, so they are detached
                // from every element that still exists.
                element.OnClicked -= HandleElementClicked;
                element.OnSelected -= HandleElementSelected;
                Destroy(element.gameObject);
            }
        }

        elements.Clear();
        // Reset so that BuildList can tell whether the worn costume was found.
        SelectedCostume = null;
    }
}
