/*
 * Opening the panel builds one button for each CostumeSkinEntity in Resources that belongs to the
 * costume named by UI_CostumePanel.WornCostumeID, and closing destroys those buttons. The worn
 * skin comes from the save key PlayerCostume_CurrentSkin_ plus the costume id, with the costume's
 * default skin as fallback. WearSkin writes that key and saves right away, then pushes the skin to
 * the connected player's network data and avatar; those last two happen only after Connect.
 * IsOwned decides which buttons are usable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The mirror in town: the skins of the worn costume. Free skins and bought ones can be worn
/// (the choice is kept per costume in the save); locked ones show dimmed.
/// </summary>
public class UI_CharacterCustomizationPanel : UIBase, IUIPlayerSettable
{
    public RectTransform listZone;
    [Tooltip("스킨 버튼. 자식 \"Icon\" 이미지에 스킨 아이콘, 자식 \"Equipped\"가 착용 표시.")]
    public UI_BratavexButton skinButtonPrefab;

    public CostumeEntity Costume { get; private set; }
    /// <summary>
    /// Empty when there is no costume or no default skin; then no button shows the equipped mark.
    /// </summary>
    public string WornSkinID { get; private set; } = "";

    private PlayerAvatar playerAvatar;
    private PlayerLocalDataStorage localDataStorage;
    private readonly List<UI_BratavexButton> buttons = new List<UI_BratavexButton>();
    /// <summary>
    /// Maps each button to its skin, so the marks can be refreshed without rebuilding the list.
    /// </summary>
    private readonly Dictionary<UI_BratavexButton, CostumeSkinEntity> buttonSkins = new Dictionary<UI_BratavexButton, CostumeSkinEntity>();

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

    public static bool IsOwned(CostumeSkinEntity skin)
    {
        // Free skins are always owned, and bought ones need the SkinPurchased_ save flag for their
        // skin id.
        switch (skin.unlockType)
        {
            case CostumeSkinEntity.ECostumeUnlockType.Free:
                return true;
            case CostumeSkinEntity.ECostumeUnlockType.Purchase:
                return SaveManager.Current.GetBool($"SkinPurchased_{skin.skinID}", false);
            // Any other unlock type counts as not owned, so its button stays dimmed and disabled.
            default:
                return false;
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        BuildList();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearList();
    }

    private void BuildList()
    {
        ClearList();
        // An unknown costume id leaves Costume null and the list empty, and WearSkin then refuses
        // every skin.
        Costume = CostumeDatabase.FindCostumeByID(UI_CostumePanel.WornCostumeID);
        if (!Costume)
        {
            return;
        }

        WornSkinID = SaveManager.Current.GetString($"PlayerCostume_CurrentSkin_{Costume.id}", "");
        if (string.IsNullOrEmpty(WornSkinID))
        {
            var defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(Costume.id);
            WornSkinID = defaultSkin != null ? defaultSkin.skinID : "";
        }

        foreach (var skin in Resources.LoadAll<CostumeSkinEntity>("CostumeSkin"))
        {
            // Without a prefab or a list zone no buttons are made at all.
            if (!skin || skin.costumeID != Costume.id || !skinButtonPrefab || !listZone)
            {
                continue;
            }

            UI_BratavexButton button = Instantiate(skinButtonPrefab, listZone);
            button.gameObject.SetActive(true);
            Transform icon = button.transform.Find("Icon");
            if (icon && icon.TryGetComponent(out Image iconImage))
            {
                iconImage.sprite = skin.icon;
                // A locked skin's button is gray and not interactable, so clicks on it never reach
                // WearSkin, and WearSkin checks ownership again anyway.
                iconImage.color = IsOwned(skin) ? Color.white : Color.gray;
            }

            button.interactable = IsOwned(skin);
            CostumeSkinEntity captured = skin;
            // Each listener is bound to its own skin.
            button.onClick.AddListener(() => WearSkin(captured));
            buttons.Add(button);
            buttonSkins[button] = skin;
        }

        UpdateEquippedMarks();
        if (buttons.Count > 0)
        {
            // The first button becomes the default selection, whichever skin is worn.
            defaultSelectable = buttons[0].gameObject;
        }
    }

    /// <summary>
    /// Wears an owned skin of the worn costume.
    /// </summary>
    public bool WearSkin(CostumeSkinEntity skin)
    {
        // Refuses a null skin, a missing costume, a skin of another costume and a skin that is not
        // owned, and changes nothing in that case.
        if (!skin || !Costume || skin.costumeID != Costume.id || !IsOwned(skin))
        {
            return false;
        }

        WornSkinID = skin.skinID;
        SaveManager.Current.SetString($"PlayerCostume_CurrentSkin_{Costume.id}", skin.skinID);
        // Saves on every wear instead of waiting for close as UI_CostumePanel does.
        SaveManager.Save(true, false);

        if (localDataStorage)
        {
            localDataStorage.NetworkdefaultCostumeSkin = skin.skinID;
        }

        if (playerAvatar)
        {
            playerAvatar.EquipCostume(Costume.id, skin.skinID);
        }

        UpdateEquippedMarks();
        return true;
    }

    private void UpdateEquippedMarks()
    {
        foreach (var pair in buttonSkins)
        {
            Transform mark = pair.Key ? pair.Key.transform.Find("Equipped") : null;
            if (mark)
            {
                // Only a button whose skin id equals WornSkinID shows its mark.
                mark.gameObject.SetActive(pair.Value.skinID == WornSkinID);
            }
        }
    }

    private void ClearList()
    {
        foreach (var button in buttons)
        {
            // Buttons that are already destroyed are skipped, and both collections are still
            // cleared.
            if (button)
            {
                Destroy(button.gameObject);
            }
        }

        buttons.Clear();
        buttonSkins.Clear();
    }
}
