/*
 * Manages setup slots, each kept in SaveManager under a "Preset_n_" key prefix beside the
 * unprefixed keys that hold the setup applied to the player. CopyPresetData moves weapon,
 * favorite, costume, passive, dimension pocket and fruit skewer data between key sets.
 * UpdateCurrentPlayer pushes the unprefixed keys to the player and runs a callback after a short
 * lockout, and the Update*Info methods redraw from one key set. Editing copies a slot into the
 * unprefixed keys, lets sub-panels change them and copies results back on close, with
 * currentSetupBackup restoring the earlier setup. Slots also travel through the clipboard as
 * encoded text.
 */
using Cysharp.Text;
using FMODUnity;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements IUIPlayerSettable through Connect and Disconnect. Most public methods are button
/// handlers that assume Connect has supplied the player components. The sections further down each
/// own one info area of the panel: favorites, weapon, costume, passives, dimension pocket and fruit
/// skewer.
/// </summary>
public class UI_PresetPanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Index of the slot currently shown, or -1 for none. OnClosed puts it back to -1 so that the
    /// SelectPresetSlot(0) in the next OnOpened is not skipped by the same-slot check.
    /// </summary>
    private int currentViewSlotIndex = -1;

    /// <summary>
    /// These three fields are filled by Connect and cleared by Disconnect. UpdateCurrentPlayer and
    /// UpdatePresetInfo return early while the avatar is missing.
    /// </summary>
    private PlayerAvatar playerAvatar;
    private PlayerSpawner playerSpawner;
    private PlayerLocalDataStorage playerLocalDataStorage;
    /// <summary>
    /// Read from the dungeon environment only in OnOpened. While it is true, nearly every edit,
    /// apply, reset and paste handler returns early.
    /// </summary>
    private bool isInDungeon = false;

    public GameObject inDungeonMessageObject = null;
    public GameObject inDungeonMessageCoverObject = null;
    public GameObject currentPresetMessageObject = null;

    /// <summary>
    /// Slot buttons in slot order, so list position n maps to the key prefix "Preset_n_". Awake
    /// reads the first three children of each button as the selected marker, the locked marker and
    /// the name text.
    /// </summary>
    public List<UI_BratavexButton> presetButtons = new List<UI_BratavexButton>();
    List<PresetSlotButton> presetSlotButtons = new List<PresetSlotButton>();

    public UI_BratavexButton changePresetNameButton = null;
    public TextMeshProUGUI presetNameText = null;

    /// <summary>
    /// True between EditModeOn and EditModeOff. While it is set, the unprefixed save keys hold the
    /// slot's data rather than the applied setup, and OnClosed restores the backup.
    /// </summary>
    private bool isEditingCurrentPreset;
    /// <summary>
    /// Both speeds multiply Time.deltaTime in Update. The guide image starts at
    /// editModeGuideStartScale and shrinks to 1 while it fades out.
    /// </summary>
    public float editModeEnabledImageAlphaSpeed = 3;
    public float editModeGuideAlphaSpeed = 3;
    public float editModeGuideStartScale = 1.3f;
    /// <summary>
    /// Non-null while WaitChangePlayerInfoCoroutine runs. During that time CloseFromEsc refuses to
    /// close, and OnClosed stops the coroutine and re-enables interaction.
    /// </summary>
    private Coroutine waitChangePlayerInfoCoroutine = null;

    public UI_BratavexButton currentPresetButton = null;
    public GameObject EditAndApplyButtonGroupObject = null;
    public UI_BratavexButton applyPreseButton = null;
    public UI_BratavexButton saveCurrentSetupButton = null;
    public UI_BratavexButton editModeOnButton = null;
    public UI_BratavexButton editModeOffButton = null;
    public UI_BratavexButton editModeOffAndApplyButton = null;
    public Image editModeEnabledImage = null;
    public Image editModeButtonGuideImage = null;
    /// <summary>
    /// Progress of the guide animation from 0 to 1, advanced in Update by deltaTime times
    /// editModeGuideAlphaSpeed.
    /// </summary>
    private float editModeGuideTimer = 0;

    public UI_BratavexButton writePresetToClipboardButton = null;
    public UI_BratavexButton pastePresetFromClipboardButton = null;
    public UI_BratavexButton resetCurrentPresetButton = null;
    public CanvasGroup presetInfoCanvasGroup = null;
    /// <summary>
    /// Shown over the info area while the shown slot is disabled, so only the create buttons
    /// underneath remain usable.
    /// </summary>
    public GameObject disabledPresetSlotCover = null;

    public UI_BratavexButton createCurrentSetupButton = null;
    public UI_BratavexButton createEmptyPresetButton = null;

    public StudioEventEmitter selectPresetSoundEvent = null;
    public StudioEventEmitter weaponChangeSoundEvent = null;
    public StudioEventEmitter clickButtonSoundEvent = null;

    /// <summary>
    /// Set only just before the LoadCurrentPreset call in the paste flow. That load then skips its
    /// UpdatePresetInfo, so the pasted data with its error marks stays on screen. LoadCurrentPreset
    /// clears the flag on entry.
    /// </summary>
    private bool keepPresetInfoOnNextLoad;
    /// <summary>
    /// Expected first line of the plain compact text. TryApplyCompactPresetData rejects text whose
    /// first non-empty line differs.
    /// </summary>
    private const string PresetCompactHeader = "AAP1";
    /// <summary>
    /// Prefix written before the Base64 payload on the clipboard. TryDecodeClipboardPreset accepts
    /// only text that starts with it.
    /// </summary>
    private const string PresetObfuscatedCompressedHeader = "AAF_PRESET_OBFZ|v1";
    /// <summary>
    /// Its UTF-8 bytes are XORed over the payload, repeating from the start every key-length bytes,
    /// both when encoding and when decoding.
    /// </summary>
    private const string PresetObfuscationKey = "PRESET_SHARE_KEY_PLACEHOLDER";

    /// <summary>
    /// Snapshot of the unprefixed keys, taken by CurrentSetupBackup and written back by
    /// RestoreCurrentSetup. Values are boxed int, bool or string and are matched by type when
    /// restored.
    /// </summary>
    private Dictionary<string, object> currentSetupBackup = new Dictionary<string, object>();

    [Header("Localized String")]
    public LocalizedString applyPresetMessage = new LocalizedString("UI_PresetPanel_ApplyPreset");
    public LocalizedString saveCurrentSetupMessage = new LocalizedString("UI_PresetPanel_SaveCurrentSetup");
    public LocalizedString resetPresetString = new LocalizedString("UI_PresetPanel_ResetPreset");
    public LocalizedString resetPresetMessage = new LocalizedString("UI_PresetPanel_ResetPresetMessage");
    public LocalizedString pleaseEditModeOnMessage = new LocalizedString("UI_PresetPanel_PleaseEditModeOn");
    public LocalizedString editModeIsEnabledMessage = new LocalizedString("UI_PresetPanel_EditModeIsEnabled");

    [Header("Preset Slot Change Name")]
    public LocalizedString presetSlotDefaultName = new LocalizedString("UI_PresetPanel_PresetSlotDefaultName");
    public LocalizedString changePresetNameString = new LocalizedString("UI_PresetPanel_ChangePresetName");
    public LocalizedString emptyPresetNameMessage = new LocalizedString("UI_PresetPanel_EmptyPresetName");

    [Header("Copy and Paste")]
    public LocalizedString pasteFromClipboardMessage = new LocalizedString("UI_PresetPanel_PasteFromClipboard");
    public LocalizedString copyToClipboardMessage = new LocalizedString("UI_PresetPanel_CopyToClipboard");
    public LocalizedString pastePresetSuccessString = new LocalizedString("UI_PresetPanel_PastePresetSuccess");
    public LocalizedString usePastedPresetQuestionString = new LocalizedString("UI_PresetPanel_UsePastedPresetQuestion");

    /// <summary>
    /// The six area error strings below follow a localized area title, one bullet each, in the
    /// correction list that TryApplyCompactPresetData builds.
    /// </summary>
    [Header("Error Messages")]
    public LocalizedString emptyClipboardString = new LocalizedString("UI_PresetPanel_EmptyClipboard");
    public LocalizedString invalidPresetFormatString = new LocalizedString("UI_PresetPanel_InvalidPresetFormat");
    public LocalizedString parseValidationErrorString = new LocalizedString("UI_PresetPanel_ParseValidationError");
    public LocalizedString applyPresetPartiallyFailedString = new LocalizedString("UI_PresetPanel_ApplyPresetPartiallyFailed");
    public LocalizedString weaponErrorString = new LocalizedString("UI_PresetPanel_WeaponError");
    public LocalizedString costumeErrorString = new LocalizedString("UI_PresetPanel_CostumeError");
    public LocalizedString favoriteErrorString = new LocalizedString("UI_PresetPanel_FavoriteError");
    public LocalizedString passiveErrorString = new LocalizedString("UI_PresetPanel_PassiveError");
    public LocalizedString dimensionPocketErrorString = new LocalizedString("UI_PresetPanel_DimensionPocketError");
    public LocalizedString fruitSkewerErrorString = new LocalizedString("UI_PresetPanel_FruitSkewerError");

    [Header("Ect")]
    public LocalizedString randomWeaponSelectString = new LocalizedString("UI_SystemMessage_RandomWeaponSelect");
    public LocalizedString nonCategoryItemText = new LocalizedString("ItemCategory_None");

    protected override bool EnableSaveLastSelectedSelectable
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Reports the player as preparing only outside a dungeon: a nonzero "IsInDungeon" environment
    /// entry makes it false. Unlike OnOpened, it does not check that DungeonManager.Instance
    /// exists.
    /// </summary>
    public override bool MarksPlayerAsPreparing
    {
        get
        {
            if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out int prop) && prop != 0)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Caches the avatar, spawner and local data storage from the player object; most handlers read
    /// them.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();
        playerLocalDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
    }

    /// <summary>
    /// After this, UpdateCurrentPlayer, UpdatePresetInfo and OpenDimensionPocketPanel return early
    /// because their null checks fail.
    /// </summary>
    public void Disconnect()
    {
        playerAvatar = null;
        playerSpawner = null;
        playerLocalDataStorage = null;
    }

    /// <summary>
    /// Wires button listeners once. Each slot button's children at index 0, 1 and 2 must be the
    /// selected marker, the locked marker and a TextMeshProUGUI label; otherwise GetChild throws or
    /// nameText stays null.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        resetCurrentPresetButton.onClick.AddListener(ResetCurrentPreset);

        weaponIcon.GetComponent<Button>().onClick.AddListener(OpenWeaponSelectBox);
        costumeButton.onClick.AddListener(OpenCostumePanel);
        dimensionPocketEmptyIcon.onClick.AddListener(OpenDimensionPocketPanel);
        fruitSkewerEditButton.onClick.AddListener(OpenFruitSkewerPanel);
        passiveEditButton.onClick.AddListener(OpenPassivePanel);
        favoriteEditButton.onClick.AddListener(OpenFavoritePanel);
        changePresetNameButton.onClick.AddListener(ChangePresetName);

        //프리셋 슬롯 버튼
        foreach (UI_BratavexButton button in presetButtons)
        {
            PresetSlotButton presetSlotButton = new PresetSlotButton();
            presetSlotButton.button = button;
            presetSlotButton.selectedImage = button.transform.GetChild(0).gameObject;
            presetSlotButton.lockedImage = button.transform.GetChild(1).gameObject;
            presetSlotButton.nameText = button.transform.GetChild(2).GetComponent<TextMeshProUGUI>();

            //버튼 핸들링
            presetSlotButtons.Add(presetSlotButton);
        }

        // Captures the weapon icon's initial sprite before any SetWeapon call, so UpdateWeaponInfo
        // can show it for weapons the player does not own.
        unknownWeaponSprite = this.weaponIcon.weaponIconImage.sprite;

        createCurrentSetupButton.onClick.AddListener(CreateCurrentSetup);
        createEmptyPresetButton.onClick.AddListener(CreateEmptyPreset);
    }

    /// <summary>
    /// Builds one selection icon per base weapon, plus one for the random weapon if it is assigned,
    /// by cloning the template icon. weaponSelectIcons is keyed by WeaponEntity and filled with
    /// Add, so a repeated entity in baseWeaponDatas, or a random weapon that is also listed there,
    /// throws an ArgumentException.
    /// </summary>
    private void Start()
    {
        //무기 선택 UI 초기화
        foreach (UI_JournalContent_Weapon.BaseWeaponData weaponData in baseWeaponDatas)
        {
            UI_WeaponIcon icon = Instantiate(weaponSelectIcon, weaponSelectIcon.transform.parent);
            icon.gameObject.SetActive(true);
            icon.SetWeapon(null); //default
            weaponSelectIcons.Add(weaponData.weaponEntity, icon);

            //무기 선택 클릭 메소드 추가
            Button btn = icon.GetComponent<Button>();
            if (btn != null)
            {
                // Captured per icon, so each click handler equips its own weapon id.
                int weaponId = weaponData.weaponEntity.id;
                btn.onClick.AddListener(() =>
                {
                    // The prefix is built at click time, so the choice goes to whichever slot is
                    // shown at that moment.
                    string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);

                    WeaponControllerSimple wcs = playerAvatar.GetComponent<WeaponControllerSimple>();
                    if (wcs != null)
                    {
                        // A weapon click changes the player at once. It equips the weapon, sets
                        // the networked default weapon and writes the id to both the unprefixed
                        // key and the slot's key, without going through UpdateCurrentPlayer or its
                        // lockout.
                        wcs.EquipWeapon(false, weaponId);
                    }

                    if (playerLocalDataStorage)
                    {
                        playerLocalDataStorage.NetworkdefaultWeapon = weaponId;
                    }

                    SaveManager.Current.SetInt("StartingWeaponID", weaponId);
                    SaveManager.Current.SetInt(forwardKey + "StartingWeaponID", weaponId);

                    WeaponEntity selectWeapon = WeaponDatabase.FindWeaponById(weaponId);
                    this.weaponIcon.SetWeapon(selectWeapon);
                    this.weaponSelectBox.SetActive(false);

                    if (weaponChangeSoundEvent)
                    {
                        weaponChangeSoundEvent.Play();
                    }
                });
            }
        }

        if (randomWeaponEntity != null)
        {
            UI_WeaponIcon icon = Instantiate(weaponSelectIcon, weaponSelectIcon.transform.parent);
            icon.gameObject.SetActive(true);
            icon.SetWeapon(null); //default
            weaponSelectIcons.Add(randomWeaponEntity, icon);

            Button btn = icon.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.AddListener(() =>
                {
                    //가장 마지막에 선택한 슬롯 인덱스
                    string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);

                    WeaponControllerSimple wcs = playerAvatar.GetComponent<WeaponControllerSimple>();
                    if (wcs != null)
                    {
                        // Same immediate equip and double write as a base weapon, using the random
                        // weapon's id.
                        wcs.EquipWeapon(false, randomWeaponEntity.id);
                    }

                    if (playerLocalDataStorage)
                    {
                        playerLocalDataStorage.NetworkdefaultWeapon = randomWeaponEntity.id;
                    }

                    SaveManager.Current.SetInt("StartingWeaponID", randomWeaponEntity.id);
                    SaveManager.Current.SetInt(forwardKey + "StartingWeaponID", randomWeaponEntity.id);

                    this.weaponIcon.SetWeapon(randomWeaponEntity);
                    this.weaponSelectBox.SetActive(false);

                    if (weaponChangeSoundEvent)
                    {
                        weaponChangeSoundEvent.Play();
                    }

                    //말포테스 무기 선택 시 차원 보관함 장비 검사
                    bool hasWeaponRelatedCharm = false;
                    // Scans the unprefixed dimension pocket for a charm whose prefab has a
                    // Charm_Basic marked weapon-related; during editing that pocket holds the
                    // slot's data. Entries with a negative id are skipped, and the first hit ends
                    // the scan.
                    for (int i = 0; i < SaveManager.Current.GetInt("DimensionPocketCount", 0); i++)
                    {
                        //dimension pocket에 무기 연관 참 장착 시, 경고 메시지
                        int entityId = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_EntityID", i), -1);
                        if (entityId >= 0)
                        {
                            ItemEntity entity = ItemDatabase.FindItemById(entityId);
                            if (entity != null && entity.type == EItemType.Charm && entity.resourcePrefab &&
                                entity.resourcePrefab.TryGetComponent(out Charm_Basic charm) && charm.isWeaponRelatedCharm)
                            {
                                hasWeaponRelatedCharm = true;
                                break;
                            }
                        }
                    }

                    if (hasWeaponRelatedCharm)
                    {
                        // After a hit, shows a notice and redraws the slot's pocket with
                        // showError. UpdateDimensionPocketInfo dims weapon-related charms when it
                        // sees the random weapon as the player's default weapon.
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(randomWeaponSelectString.ToString());
                        UpdateDimensionPocketInfo(forwardKey, true);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Resets the panel to a non-editing state each time it opens. It returns before any setup when
    /// no player is connected or no DungeonManager exists, leaving the widgets as they were.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();

        if (playerAvatar == null)
        {
            return;
        }

        if (DungeonManager.Instance == null)
        {
            return;
        }

        // Re-evaluated on every open; the flag then gates the interactable state of each button
        // set below.
        isInDungeon = false;
        if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out int isInDungeonVal) && isInDungeonVal != 0)
        {
            isInDungeon = true;
        }

        inDungeonMessageObject.SetActive(isInDungeon);
        inDungeonMessageCoverObject.SetActive(isInDungeon);

        EditAndApplyButtonGroupObject.SetActive(!isInDungeon);

        // Every open starts outside edit mode: only the edit-on and apply buttons are visible, and
        // in a dungeon every mutating button is disabled.
        editModeOnButton.gameObject.SetActive(true);
        editModeOnButton.interactable = !isInDungeon;
        editModeOffButton.gameObject.SetActive(false);
        editModeOffAndApplyButton.gameObject.SetActive(false);

        applyPreseButton.gameObject.SetActive(true);
        applyPreseButton.interactable = !isInDungeon;

        saveCurrentSetupButton.gameObject.SetActive(false);
        pastePresetFromClipboardButton.interactable = !isInDungeon;
        resetCurrentPresetButton.interactable = !isInDungeon;

        writePresetToClipboardButton.interactable = !isInDungeon;
        changePresetNameButton.gameObject.SetActive(false);

        createCurrentSetupButton.interactable = !isInDungeon;
        createEmptyPresetButton.interactable = !isInDungeon;

        Color alphaColor = editModeEnabledImage.color;
        alphaColor.a = 0;
        editModeEnabledImage.color = alphaColor;

        HideEditModeGuide();

        // Labels every slot from its saved name, falling back to the localized default plus a
        // 1-based number. For example, index 2 with no saved name shows the default text followed
        // by " 3".
        for (int i = 0; i < presetSlotButtons.Count; i++)
        {
            PresetSlotButton slot = presetSlotButtons[i];

            slot.selectedImage.SetActive(false);
            string forwardKey = string.Format("Preset_{0}_", i);

            string presetName = SaveManager.Current.GetString(forwardKey + "PresetName", "");
            if (string.IsNullOrWhiteSpace(presetName))
            {
                presetName = presetSlotDefaultName.ToString() + string.Format(" {0}", i + 1);
            }
            slot.nameText.text = presetName;
        }

        // Slot 0 must exist. currentViewSlotIndex is -1 here after a close or on the first open,
        // so the selection is not skipped and SelectPresetSlot draws slot 0.
        SelectPresetSlot(0);
        DoControlSelection(presetSlotButtons[0].button.gameObject);

        // The snapshot is taken on open, after the first selection, which does not touch the
        // unprefixed keys outside edit mode. A later cancel or close can then put back the setup
        // that was applied when the panel opened.
        CurrentSetupBackup();
    }

    /// <summary>
    /// Esc first closes an open weapon selection box, since OpenWeaponSelectBox toggles it shut.
    /// Esc is ignored during the lockout after a player update and only otherwise closes the panel.
    /// </summary>
    public override void CloseFromEsc()
    {
        if (IsWeaponSelectBoxOpened)
        {
            OpenWeaponSelectBox();
            return;
        }
        if (waitChangePlayerInfoCoroutine != null)
        {
            return;
        }
        base.CloseFromEsc();
    }

    /// <summary>
    /// If the panel closes mid-lockout, the coroutine is stopped here and interaction re-enabled,
    /// because the coroutine's own IncreaseInteractable(true) and its callback will not run.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();

        if (waitChangePlayerInfoCoroutine != null)
        {
            StopCoroutine(waitChangePlayerInfoCoroutine);
            waitChangePlayerInfoCoroutine = null;
            if (!IsInteractable)
            {
                IncreaseInteractable(true);
            }
        }

        // Reset so the next OnOpened reselects slot 0 instead of hitting the same-slot early
        // return.
        currentViewSlotIndex = -1;

        // Closing while editing discards the edit. The backup is written back to the unprefixed
        // keys, saved, and pushed to the player with startCoroutine false, so no lockout starts
        // and no callback runs.
        if (isEditingCurrentPreset)
        {
            isEditingCurrentPreset = false;

            RestoreCurrentSetup();
            SaveManager.Save();

            UpdateCurrentPlayer(null, false);
        }
    }

    /// <summary>
    /// Fades the edit-mode background in while editing and out otherwise, and animates the guide
    /// image while it is active. At the default speed of 3, a full fade takes about a third of a
    /// second.
    /// </summary>
    private void Update()
    {
        //편집 모드 활성화 배경 이미지 동기화
        if (isEditingCurrentPreset)
        {
            if (editModeEnabledImage.color.a < 1)
            {
                Color alpha = editModeEnabledImage.color;
                alpha.a += Time.deltaTime * editModeEnabledImageAlphaSpeed;
                if (alpha.a >= 1)
                {
                    alpha.a = 1;
                }
                editModeEnabledImage.color = alpha;
            }
        }
        else if (editModeEnabledImage.color.a > 0)
        {
            Color alpha = editModeEnabledImage.color;
            alpha.a -= Time.deltaTime * editModeEnabledImageAlphaSpeed;
            if (alpha.a <= 0)
            {
                alpha.a = 0;
            }
            editModeEnabledImage.color = alpha;
        }

        //편집 모드 활성화 가이드 이미지 동기화
        if (editModeButtonGuideImage.gameObject.activeSelf)
        {
            // At speed 3 the timer reaches 1 after about 0.33 s. Meanwhile alpha drops from 1 to 0
            // and scale shrinks from editModeGuideStartScale (1.3 by default) to 1. At 1 the image
            // is hidden and reset the same way HideEditModeGuide does.
            editModeGuideTimer += Time.deltaTime * editModeGuideAlphaSpeed;
            if (editModeGuideTimer >= 1f)
            {
                editModeButtonGuideImage.gameObject.SetActive(false);
                editModeButtonGuideImage.color = new Color(1, 1, 1, 0);
                editModeButtonGuideImage.transform.localScale = new Vector3(1, 1, 1);
                editModeGuideTimer = 0;
            }
            else
            {
                editModeButtonGuideImage.color = new Color(1, 1, 1, Mathf.Lerp(1, 0, editModeGuideTimer));
                float scale = Mathf.Lerp(editModeGuideStartScale, 1f, editModeGuideTimer);
                editModeButtonGuideImage.transform.localScale = new Vector3(scale, scale, 1);
            }
        }
    }

    //이미지 가이드 연출
    public void ShowEditModeGuide()
    {
        // Restarts the guide at full opacity and the start scale, and Update animates it from
        // there. Each edit-only handler calls this when it is clicked outside edit mode.
        editModeGuideTimer = 0;
        editModeButtonGuideImage.gameObject.SetActive(true);
        editModeButtonGuideImage.color = new Color(1, 1, 1, 1);
        editModeButtonGuideImage.transform.localScale = new Vector3(editModeGuideStartScale, editModeGuideStartScale, 1);
    }

    //이미지 가이드 연출 종료
    public void HideEditModeGuide()
    {
        // Stops the guide at once and leaves it in the same state Update leaves it in after
        // finishing.
        editModeButtonGuideImage.gameObject.SetActive(false);
        editModeButtonGuideImage.color = new Color(1, 1, 1, 0);
        editModeButtonGuideImage.transform.localScale = new Vector3(1, 1, 1);
        editModeGuideTimer = 0;
    }

    //슬롯 버튼 클릭
    public void SelectPresetSlot(int slotIndex)
    {
        //현재 뷰중인 프리셋 슬롯과 동일하면 무시
        if (currentViewSlotIndex == slotIndex)
        {
            return;
        }
        else
        {
            // Indexes the list directly, so an index outside the slot range throws
            // ArgumentOutOfRangeException.
            PresetSlotButton targetSlot = presetSlotButtons[slotIndex];
            if (targetSlot != null)
            {
                //기존 슬롯 선택 이미지 비활성화
                foreach (PresetSlotButton slot in presetSlotButtons)
                {
                    slot.selectedImage.SetActive(false);
                }

                //대상 슬롯에 선택 이미지 활성화
                targetSlot.selectedImage.SetActive(true);

                //편집 모드 전용 버튼 비활성화
                favoriteEditButton.gameObject.SetActive(false);
                passiveEditButton.gameObject.SetActive(false);
                fruitSkewerEditButton.gameObject.SetActive(false);

                // Updated before the edit-mode check, so both EditModeOff's callback and the draw
                // below use the new slot.
                currentViewSlotIndex = slotIndex;
                presetNameText.text = presetSlotButtons[currentViewSlotIndex].nameText.text;

                string forwardKey = string.Format("Preset_{0}_", slotIndex);
                bool isPresetEnabled = false;

                // The enabled flag is created on first view. When the key is missing it is written
                // as 0, then set to 1 if the slot already has a StartingWeaponID key, so a slot
                // with weapon data but no flag counts as enabled.
                if (SaveManager.Current.HasKey(forwardKey + "PresetEnabled"))
                {
                    isPresetEnabled = SaveManager.Current.GetInt(forwardKey + "PresetEnabled", 0) != 0;
                }
                else
                {
                    SaveManager.Current.SetInt(forwardKey + "PresetEnabled", 0);
                    if (SaveManager.Current.HasKey(forwardKey + "StartingWeaponID"))
                    {
                        isPresetEnabled = true;
                        SaveManager.Current.SetInt(forwardKey + "PresetEnabled", 1);
                    }
                }

                // A disabled slot is covered and non-interactive, leaving CreateCurrentSetup and
                // CreateEmptyPreset as the ways to fill it. Reset also stays off inside a dungeon.
                presetInfoCanvasGroup.interactable = isPresetEnabled;
                disabledPresetSlotCover.SetActive(!isPresetEnabled);
                writePresetToClipboardButton.interactable = isPresetEnabled;
                resetCurrentPresetButton.interactable = isPresetEnabled && !isInDungeon;

                //편집 중 취소
                if (isEditingCurrentPreset)
                {
                    // Switching slots while editing cancels the edit with a restore. EditModeOff's
                    // callback then draws the new slot after the player update, so the direct draw
                    // below is skipped.
                    EditModeOff(true);
                    return;
                }

                //프리셋 정보창 업데이트
                UpdatePresetInfo(currentViewSlotIndex);
            }
        }
    }

    //설정 적용 버튼
    public void LoadCurrentPreset()
    {
        // The flag is read and cleared before the guards, so it affects this call only, even when
        // a guard returns early.
        bool keepPresetInfoDisplay = keepPresetInfoOnNextLoad;
        keepPresetInfoOnNextLoad = false;

        // Loading needs a shown slot, no dungeon and no active edit; EditModeOffAndApply ends
        // editing before calling this.
        if (currentViewSlotIndex < 0)
        {
            return;
        }

        if (isInDungeon)
        {
            return;
        }

        if (isEditingCurrentPreset)
        {
            return;
        }

        //프리셋 데이터 -> 기본값 복사
        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
        // Copies the slot into the unprefixed keys without saving. The save happens after costume
        // validation and the new backup.
        CopyPresetData(forwardKey, "", false);

        //코스튬 검증 및 수정. apply, update보다 먼저 수행되어야 함
        string costumeID = SaveManager.Current.GetString("PlayerCostume", "PinkRabbit");
        string costumeSkinID = SaveManager.Current.GetString("PlayerCostume_CurrentSkin_" + costumeID, "");
        // A costume or skin the player cannot use is replaced with the default here. This touches
        // only the unprefixed keys, before UpdateCurrentPlayer reads them; the slot keeps its own
        // values.
        if (ValidateAndCorrectCostume(ref costumeID, ref costumeSkinID))
        {
            SaveManager.Current.SetString("PlayerCostume", costumeID);
            SaveManager.Current.SetString("PlayerCostume_CurrentSkin_" + costumeID, costumeSkinID);
        }

        //서버 전송
        CurrentSetupBackup();

        // The loaded setup has just become the new backup, so a later cancel or close restores it
        // rather than the setup from before the load. The applied slot index is saved with it.
        SaveManager.Current.SetInt("Preset_SelectedSlot", currentViewSlotIndex);
        SaveManager.Save();

        // The callback runs once the lockout ends, when the player reflects the new setup. Only
        // then are the slot's cached pocket capacity and fruit count read from the player, saved,
        // and shown with the success message.
        UpdateCurrentPlayer(() =>
        {
            RefreshUICachedDimensionPocketStorage(forwardKey);
            RefreshUICachedFruitSkewerAdditionalCount(forwardKey);

            //정보 UI에 반영
            SaveManager.Save();

            //Set UI
            if (!keepPresetInfoDisplay)
            {
                UpdatePresetInfo(currentViewSlotIndex);
            }

            string msg = Loc.Convert(applyPresetMessage.ToString(), "SLOTNAME", presetSlotButtons[currentViewSlotIndex].nameText.text);
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(msg, 3, false);
        });

        // The select sound plays as soon as the update starts, before the callback.
        if (selectPresetSoundEvent)
        {
            selectPresetSoundEvent.Play();
        }
    }

    //편집 버튼
    public void EditModeOn()
    {
        if (isInDungeon)
        {
            return;
        }

        if (isEditingCurrentPreset)
        {
            return;
        }

        HideEditModeGuide();

        // Set before the copy so that OnClosed, SelectPresetSlot and the edit-only handlers treat
        // the panel as editing from here on.
        isEditingCurrentPreset = true;
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(editModeIsEnabledMessage.ToString(), 3, false);

        //정보 적용 버튼 그룹 처리
        favoriteEditButton.gameObject.SetActive(true);
        passiveEditButton.gameObject.SetActive(true);
        fruitSkewerEditButton.gameObject.SetActive(true);
        saveCurrentSetupButton.gameObject.SetActive(true);
        editModeOnButton.gameObject.SetActive(false);
        editModeOffButton.gameObject.SetActive(true);
        editModeOffAndApplyButton.gameObject.SetActive(true);
        changePresetNameButton.gameObject.SetActive(true);

        // The apply button is hidden while editing; EditModeOffAndApply is the way to apply the
        // edited slot.
        applyPreseButton.interactable = false;
        applyPreseButton.gameObject.SetActive(false);

        //프리셋 데이터 -> 기본값 복사
        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
        // Puts the slot's data into the unprefixed keys (the applied setup stays in
        // currentSetupBackup) and pushes it to the player. The costume, passive, pocket and fruit
        // sub-panels, which work on those keys and on player state, therefore start from the
        // slot's contents.
        CopyPresetData(forwardKey, "", false);

        //서버 전송 후 UI 갱신
        UpdateCurrentPlayer(() =>
        {
            RefreshUICachedDimensionPocketStorage(forwardKey);
            RefreshUICachedFruitSkewerAdditionalCount(forwardKey);

            //정보 UI에 반영
            UpdatePresetInfo(currentViewSlotIndex);
        });
    }

    public void EditModeOff()
    {
        EditModeOff(true);
    }

    public void EditModeOffAndApply()
    {
        // Ends editing without restoring, because LoadCurrentPreset returns early while editing.
        // The load then copies the slot, which the sub-panels updated when they closed, back into
        // the unprefixed keys and applies it.
        EditModeOff(false);
        LoadCurrentPreset();
    }

    //편집 취소 버튼
    public void EditModeOff(bool restoreCurrentSetup)
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            return;
        }

        // Both overloads guard on this flag, so calling them when not editing does nothing.
        // Callers that overwrite the unprefixed keys themselves pass false.
        isEditingCurrentPreset = false;

        //UI 갱신
        favoriteEditButton.gameObject.SetActive(false);
        passiveEditButton.gameObject.SetActive(false);
        fruitSkewerEditButton.gameObject.SetActive(false);
        saveCurrentSetupButton.gameObject.SetActive(false);
        editModeOnButton.gameObject.SetActive(true);
        editModeOffButton.gameObject.SetActive(false);
        editModeOffAndApplyButton.gameObject.SetActive(false);
        changePresetNameButton.gameObject.SetActive(false);

        applyPreseButton.gameObject.SetActive(true);
        applyPreseButton.interactable = true;

        //UI Update가 필요 없을 시(다른 프리셋을 누른 경우) 서버 전송 없이 함수 종료
        if (!restoreCurrentSetup)
        {
            return;
        }

        //Restore Current Setup UI
        RestoreCurrentSetup();
        // The restored backup is saved and pushed to the player, and the info panel is redrawn
        // from the slot keys after the lockout.
        SaveManager.Save();

        //변경사항 적용
        UpdateCurrentPlayer(() =>
        {
            //정보 UI에 반영
            UpdatePresetInfo(currentViewSlotIndex);
        });
    }

    //프리셋 슬롯에 현재 설정 갱신 버튼
    public void SaveCurrentSetup()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            return;
        }

        // After confirmation, ends editing, puts the backed-up applied setup back into the
        // unprefixed keys, and copies those keys into the slot with saving. The slot therefore
        // receives the setup applied before editing began. The player is pushed the same setup,
        // and the slot's caches are refreshed after the lockout.
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
        saveCurrentSetupMessage.ToString(),
        () =>
        {
            //편집 종료 버튼
            EditModeOff(false);

            //Restore Current Setup UI
            RestoreCurrentSetup();

            //프리셋 복사 저장
            string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
            CopyPresetData("", forwardKey);

            //서버 전송 후 UI 갱신
            UpdateCurrentPlayer(() =>
            {
                RefreshUICachedDimensionPocketStorage(forwardKey);
                RefreshUICachedFruitSkewerAdditionalCount(forwardKey);

                //정보 UI에 반영
                SaveManager.Save();
                UpdatePresetInfo(currentViewSlotIndex);
            });
        });
    }

    //프리셋에 현재 장착된 정보로 저장하는 버튼
    private void CreateCurrentSetup()
    {
        //프리셋 데이터 -> 기본값 복사
        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
        // Copies the unprefixed keys, which outside editing hold the applied setup, into the shown
        // slot. The player does not change, so the caches are read from the player directly
        // instead of in a callback.
        CopyPresetData("", forwardKey, false);

        //파우치 창고, 과일창고 보너스 갱신 후 UI 캐싱
        RefreshUICachedDimensionPocketStorage(forwardKey);
        RefreshUICachedFruitSkewerAdditionalCount(forwardKey);

        //정보 UI에 반영
        UpdatePresetInfo(currentViewSlotIndex);

        //게임 정보 슬롯 활성화
        SaveManager.Current.SetInt(forwardKey + "PresetEnabled", 1);
        // The slot is then marked enabled and uncovered, as SelectPresetSlot shows an enabled
        // slot, and everything is saved once at the end.
        presetInfoCanvasGroup.interactable = true;
        disabledPresetSlotCover.SetActive(false);

        //버튼 비활성화 및 활성화
        writePresetToClipboardButton.interactable = true;
        resetCurrentPresetButton.interactable = true;

        //갱신된 정보 저장
        SaveManager.Save();
    }

    /// <summary>
    /// Fills the shown slot with ResetPresetData defaults (which saves) and enables it; the player
    /// is not changed.
    /// </summary>
    private void CreateEmptyPreset()
    {
        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
        ResetPresetData(forwardKey);

        //정보 UI에 반영
        UpdatePresetInfo(currentViewSlotIndex);

        //게임 정보 슬롯 활성화
        SaveManager.Current.SetInt(forwardKey + "PresetEnabled", 1);
        presetInfoCanvasGroup.interactable = true;
        disabledPresetSlotCover.SetActive(false);

        //버튼 비활성화 및 활성화
        writePresetToClipboardButton.interactable = true;
        resetCurrentPresetButton.interactable = true;

        //갱신된 정보 저장
        SaveManager.Save();
    }

    //프리셋 슬롯 초기화 버튼
    public void ResetCurrentPreset()
    {
        if (isInDungeon)
        {
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        // The slot index is captured for the save keys before the confirmation box opens, while
        // the label updates inside the callback read currentViewSlotIndex.
        int selectedSlotIndex = currentViewSlotIndex;
        string msg = Loc.Convert(resetPresetString.ToString(), "SLOTNAME", presetSlotButtons[selectedSlotIndex].nameText.text);

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
        msg,
        () =>
        {
            //프리셋명 초기화
            string forwardKey = string.Format("Preset_{0}_", selectedSlotIndex);
            SaveManager.Current.SetString(forwardKey + "PresetName", "");
            presetSlotButtons[currentViewSlotIndex].nameText.text = presetSlotDefaultName.ToString() + string.Format(" {0}", currentViewSlotIndex + 1);
            presetNameText.text = presetSlotButtons[currentViewSlotIndex].nameText.text;

            // Editing ends without restoring the backup. The slot is then disabled, filled with
            // defaults and covered again.
            EditModeOff(false);

            //활성화 비활성화
            SaveManager.Current.SetInt(forwardKey + "PresetEnabled", 0);
            ResetPresetData(forwardKey);

            //정보 UI에 반영
            UpdatePresetInfo(currentViewSlotIndex);

            presetInfoCanvasGroup.interactable = false;
            disabledPresetSlotCover.SetActive(true);

            //버튼 비활성화 및 활성화
            writePresetToClipboardButton.interactable = false;
            resetCurrentPresetButton.interactable = false;

            UIManager.Instance.GetElement<UI_SystemMessage>().Open(resetPresetMessage.ToString(), 3, false);
        });
    }

    /// <summary>
    /// Writes defaults under the given prefix: no favorites, weapon 0, the default costume with an
    /// empty skin, zero passive points, an empty pocket, drop bonus 1, no fruits, and -1 for both
    /// UI caches. Indexed pocket and fruit entries are not deleted; the zero counts make every
    /// reader ignore them.
    /// </summary>
    private void ResetPresetData(string targetForwardKey, bool noSave = false)
    {
        //아이템 즐겨찾기
        string favoriteKey = targetForwardKey + "Item_Favorite_";
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);

            // Only non-Eternal, non-Hidden charms are favorite candidates, and TestOnly charms
            // only in test mode. The copy, backup, restore, export, paste and display code use the
            // same filter, so all of them touch the same set of keys.
            if (target.rarity != EItemRarity.Eternal && target.type == EItemType.Charm && target.activeType != EItemActiveType.Hidden)
            {
                if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
                {
                    continue;
                }

                SaveManager.Current.SetBool(favoriteKey + id.ToString(), false);
            }
        }

        //시작 무기 초기화
        SaveManager.Current.SetInt(targetForwardKey + "StartingWeaponID", 0);

        //코스튬 및 코스튬 스킨
        SaveManager.Current.SetString(targetForwardKey + "PlayerCostume", "PinkRabbit");
        SaveManager.Current.SetString(targetForwardKey + "PlayerCostume_CurrentSkin_PinkRabbit", "");

        //패시브 초기화
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            SaveManager.Current.SetInt(targetForwardKey + "PassivePoint_" + passive.id.ToString(), 0);
        }

        //차원 포켓 초기화
        SaveManager.Current.SetInt(targetForwardKey + "DimensionPocketCount", 0);

        //과일 꼬치 초기화
        SaveManager.Current.SetInt(targetForwardKey + "FruitSkewer_AdaptiveItemDropBonus", 1);
        SaveManager.Current.SetInt(targetForwardKey + "FruitSkewer_FruitCount", 0);

        //캐싱된 정보 초기화
        SaveManager.Current.SetInt(targetForwardKey + "UICachedDimensionPocketStorage", -1);
        // -1 marks "no cached value". UpdateDimensionPocketInfo then treats capacity as unlimited,
        // and UpdateFruitSkewerInfo applies no slot cap.
        SaveManager.Current.SetInt(targetForwardKey + "UICachedFruitSkewerAdditionalCount", -1);

        //저장
        if (!noSave)
        {
            SaveManager.Save();
        }
    }

    //프리셋 클립보드에 정보 복사
    public void CopyPresetToClipboard()
    {
        // Exports the shown slot's saved keys, not the applied setup, and needs a slot to be
        // shown.
        if (currentViewSlotIndex < 0)
        {
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);
        // The compact text is UTF-8 encoded, gzipped, XORed with the key and Base64 encoded, then
        // prefixed with the header so the paste side can recognise it.
        string compactData = this.BuildCompactPresetData(forwardKey);
        string obfuscatedData = ObfuscatePresetData(compactData, true);

        GUIUtility.systemCopyBuffer = PresetObfuscatedCompressedHeader + obfuscatedData;
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(copyToClipboardMessage.ToString(), 3, false);
    }

    //클립보드 정보 불러오기
    public void PastePresetFromClipboard()
    {
        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        // The clipboard is read before the confirmation box, so the text used is whatever the
        // clipboard held when the button was pressed.
        string rawData = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrWhiteSpace(rawData))
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                emptyClipboardString.ToString()
            );
            return;
        }

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
        pasteFromClipboardMessage.ToString(),
        () =>
        {
            // Any decoding failure yields an empty string and the invalid-format message. That
            // includes a missing header and corrupt Base64 or gzip data.
            string compactData = TryDecodeClipboardPreset(rawData);
            if (string.IsNullOrWhiteSpace(compactData))
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                    invalidPresetFormatString.ToString()
                );
                return;
            }

            // On success the slot keys hold the pasted values and the unprefixed keys hold the
            // validated subset. errorMessage then carries the success text plus any correction
            // notes, which are shown further below.
            if (!TryApplyCompactPresetData(currentViewSlotIndex, compactData, out string errorMessage))
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                    errorMessage
                );
                return;
            }

            //활성화 처리
            SaveManager.Current.SetInt(string.Format("Preset_{0}_PresetEnabled", currentViewSlotIndex), 1);
            // The slot is enabled and everything is saved before the player update, so the pasted
            // data persists even if the user later declines to use it.
            SaveManager.Save();

            //UI 갱신
            EditModeOff(false);
            // EditModeOff(false) leaves the validated unprefixed keys in place, and this pushes
            // them to the player. The callback runs after the lockout, when pocket capacity and
            // fruit count reflect the pasted setup.
            UpdateCurrentPlayer(() =>
            {
                presetInfoCanvasGroup.interactable = true;
                disabledPresetSlotCover.SetActive(false);

                //버튼 비활성화 및 활성화
                writePresetToClipboardButton.interactable = true;
                resetCurrentPresetButton.interactable = true;

                //차원 보관함 캐시 갱신
                RefreshUICachedDimensionPocketStorage(string.Format("Preset_{0}_", currentViewSlotIndex));
                RefreshUICachedFruitSkewerAdditionalCount(string.Format("Preset_{0}_", currentViewSlotIndex));

                //정보 UI에 반영
                UpdatePresetInfo(currentViewSlotIndex, true);
                // Runs after the showError redraw just above, so the panel shows the slot's pasted
                // values with over-capacity entries marked. This copy then overwrites the slot
                // with the validated unprefixed values.
                CopyPresetData("", string.Format("Preset_{0}_", currentViewSlotIndex));

                // The result box is followed by a question. Yes loads the slot and keeps the
                // current info display. No restores the earlier applied setup and pushes it
                // without a lockout, leaving the slot filled.
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                    errorMessage,
                    () =>
                    {
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
                        usePastedPresetQuestionString.ToString(),
                        () =>
                        {
                            keepPresetInfoOnNextLoad = true;
                            LoadCurrentPreset();
                        },
                        () =>
                        {
                            RestoreCurrentSetup();
                            UpdateCurrentPlayer(null, false);
                        },
                        true);
                    }
                );
            });
        });
    }

    private string BuildCompactPresetData(string fromForwardKey)
    {
        // Writes one "key:value" line per field after the header. W, C and S are always written;
        // F, P, D and R only when non-empty; B only when it is not 1, which matches the parser's
        // defaults. Example: weapon 3, default costume, no skin, favorites 10 and 12, and passive
        // 5 at 2 points give the lines "AAP1", "W:3", "C:PinkRabbit", "S:", "F:10,12", "P:5,2".
        StringBuilder sb = new StringBuilder(512);

        sb.AppendLine(PresetCompactHeader);
        int weaponID = SaveManager.Current.GetInt(fromForwardKey + "StartingWeaponID", 0);
        sb.AppendLine(string.Format("W:{0}", weaponID));

        string playerCostumeID = SaveManager.Current.GetString(fromForwardKey + "PlayerCostume", "PinkRabbit");
        sb.AppendLine("C:" + Uri.EscapeDataString(playerCostumeID));

        // Only the skin stored for the chosen costume is exported. IDs are percent-escaped so that
        // ':', ',', ';' and line breaks cannot appear inside a value.
        string playerCostumeSkinID = SaveManager.Current.GetString(fromForwardKey + "PlayerCostume_CurrentSkin_" + playerCostumeID, "");
        sb.AppendLine("S:" + Uri.EscapeDataString(playerCostumeSkinID));

        List<int> favoriteItemIds = new List<int>();
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        string favoriteKey = fromForwardKey + "Item_Favorite_";
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);
            if (target.rarity == EItemRarity.Eternal || target.type != EItemType.Charm || target.activeType == EItemActiveType.Hidden)
            {
                continue;
            }
            if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
            {
                continue;
            }
            if (SaveManager.Current.GetBool(favoriteKey + id.ToString(), false))
            {
                favoriteItemIds.Add(id);
            }
        }
        if (favoriteItemIds.Count > 0)
        {
            sb.AppendLine("F:" + string.Join(",", favoriteItemIds));
        }

        List<string> passiveEntries = new List<string>();
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            int point = SaveManager.Current.GetInt(fromForwardKey + "PassivePoint_" + passive.id.ToString(), 0);
            // Passives with zero or negative points are left out. On import, every passive that is
            // not listed is set to 0.
            if (point > 0)
            {
                passiveEntries.Add(string.Format("{0},{1}", passive.id, point));
            }
        }
        if (passiveEntries.Count > 0)
        {
            sb.AppendLine("P:" + string.Join(";", passiveEntries));
        }

        List<string> dimensionEntries = new List<string>();
        int dimensionPocketCount = SaveManager.Current.GetInt(fromForwardKey + "DimensionPocketCount", 0);
        for (int i = 0; i < dimensionPocketCount; i++)
        {
            // Each pocket entry becomes "instance,entity,quantity", with entries joined by ';'.
            // Missing keys use the same defaults (-1, -1, 1) as the other pocket readers.
            int idx = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_InstanceID", i), -1);
            int pocketEntityID = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_EntityID", i), -1);
            int quantity = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_Quantity", i), 1);
            dimensionEntries.Add(string.Format("{0},{1},{2}", idx, pocketEntityID, quantity));
        }
        if (dimensionEntries.Count > 0)
        {
            sb.AppendLine("D:" + string.Join(";", dimensionEntries));
        }

        int dropBonus = SaveManager.Current.GetInt(fromForwardKey + "FruitSkewer_AdaptiveItemDropBonus", 1);
        if (dropBonus != 1)
        {
            sb.AppendLine(string.Format("B:{0}", dropBonus));
        }

        List<string> fruitEntries = new List<string>();
        int fruitCount = SaveManager.Current.GetInt(fromForwardKey + "FruitSkewer_FruitCount", 0);
        for (int i = 0; i < fruitCount; i++)
        {
            string category = SaveManager.Current.GetString(fromForwardKey + string.Format("FruitSkewer_Fruit{0}_Category", i), "");
            int value = SaveManager.Current.GetInt(fromForwardKey + string.Format("FruitSkewer_Fruit{0}_Value", i), 0);
            // Each fruit becomes "category,value". A negative value keeps its '-' sign, which the
            // parser's int.TryParse accepts.
            fruitEntries.Add(string.Format("{0},{1}", Uri.EscapeDataString(category), value));
        }
        if (fruitEntries.Count > 0)
        {
            sb.AppendLine("R:" + string.Join(";", fruitEntries));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns true and rewrites the ref arguments when anything was replaced. A missing costume, a
    /// Dungreed-type costume without the DLC, or any other locked costume falls back to the default
    /// costume with an empty skin. An unknown skin is cleared, and a purchase skin is kept only if
    /// its SkinPurchased flag is set. An empty skin stays empty for later code to resolve to the
    /// costume's default.
    /// </summary>
    private bool ValidateAndCorrectCostume(ref string costumeID, ref string skinID)
    {
        bool hasCorrection = false;

        CostumeEntity costume = CostumeDatabase.FindCostumeByID(costumeID);
        if (costume == null)
        {
            //코스튬이 존재하지 않음
            hasCorrection = true;
        }
        else
        {
            if (costume.costumeType == ECostumeUnlockType.Dungreed)
            {
                //DLC 보유 여부로 체크함
                if (!CostumeDatabase.IsDungreedDlcOwned())
                {
                    hasCorrection = true;
                }
            }
            else if (!CostumeDatabase.IsUnlocked(costumeID))
            {
                hasCorrection = true;
            }
        }

        if (hasCorrection)
        {
            costumeID = "PinkRabbit";
            skinID = "";
        }

        // The skin is checked on its own, not against the costume it belongs to. After a costume
        // fallback, the skin is cleared so the default costume uses its default skin.
        if (!string.IsNullOrWhiteSpace(skinID))
        {
            CostumeSkinEntity costumeSkin = CostumeDatabase.GetCostumeSkinByID(skinID);
            if (costumeSkin == null)
            {
                //바른색으로 변경
                hasCorrection = true;
                skinID = "";
            }
            else if (costumeSkin.unlockType == CostumeSkinEntity.ECostumeUnlockType.Purchase)
            {
                if (!SaveManager.Current.GetBool("SkinPurchased_" + costumeSkin.skinID, false))
                {
                    //바른 색으로 변경
                    hasCorrection = true;
                    skinID = "";
                }
            }
        }

        return hasCorrection;
    }

    /// <summary>
    /// Parses and checks every field before writing any key, so a parse failure changes nothing. It
    /// then writes the raw pasted values under the slot prefix and a corrected subset under the
    /// unprefixed keys, setting one flag per corrected area. It returns true whenever parsing
    /// succeeded, with errorMessage holding the report, and false only for format or parse errors.
    /// </summary>
    private bool TryApplyCompactPresetData(int currentViewSlotIndex, string compactData, out string errorMessage)
    {
        errorMessage = "";
        string forwardKey = string.Format("Preset_{0}_", currentViewSlotIndex);

        // Blank lines are dropped by the split, so the header must be the first non-empty line.
        // CRLF and LF endings both work.
        string[] lines = compactData.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || lines[0].Trim() != PresetCompactHeader)
        {
            return TryFailPasteValidation(out errorMessage, invalidPresetFormatString.ToString());
        }

        Dictionary<string, string> map = new Dictionary<string, string>();
        // Lines without ':' or starting with it are skipped, and unknown keys are ignored. A
        // repeated key keeps its last value. Only the first ':' separates key from value.
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            int separatorIndex = line.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            string key = line.Substring(0, separatorIndex);
            string value = line.Substring(separatorIndex + 1);
            map[key] = value;
        }

        string parseError = parseValidationErrorString.ToString();

        // W, C and S are required. A missing key, a non-integer weapon id or a costume that is
        // blank after unescaping fails the whole paste; S may be empty.
        if (!map.TryGetValue("W", out string weaponToken) || !int.TryParse(weaponToken, out int weaponID))
        {
            return TryFailPasteValidation(out errorMessage, parseError);
        }

        if (!map.TryGetValue("C", out string costumeToken))
        {
            return TryFailPasteValidation(out errorMessage, parseError);
        }
        string costumeID = SafeUriUnescape(costumeToken);
        if (string.IsNullOrWhiteSpace(costumeID))
        {
            return TryFailPasteValidation(out errorMessage, parseError);
        }

        if (!map.TryGetValue("S", out string skinToken))
        {
            return TryFailPasteValidation(out errorMessage, parseError);
        }
        string skinID = SafeUriUnescape(skinToken);

        HashSet<int> favoriteItemIDs = new HashSet<int>();
        // An empty F value means no favorites. Any non-integer entry, including the empty one left
        // by a trailing comma, fails the paste.
        if (map.TryGetValue("F", out string favoriteToken) && !string.IsNullOrWhiteSpace(favoriteToken))
        {
            string[] favoriteParts = favoriteToken.Split(new[] { ',' }, StringSplitOptions.None);
            foreach (string raw in favoriteParts)
            {
                if (!int.TryParse(raw, out int id))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                favoriteItemIDs.Add(id);
            }
        }

        Dictionary<ulong, int> passivePointMap = new Dictionary<ulong, int>();
        // P holds "id,points" pairs separated by ';'. Each pair needs exactly two parts, a ulong
        // id and a non-negative int. A later pair with the same id overwrites the earlier one.
        if (map.TryGetValue("P", out string passiveToken) && !string.IsNullOrWhiteSpace(passiveToken))
        {
            string[] passiveParts = passiveToken.Split(new[] { ';' }, StringSplitOptions.None);
            foreach (string raw in passiveParts)
            {
                string[] pair = raw.Split(new[] { ',' }, StringSplitOptions.None);
                if (pair.Length != 2)
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (!ulong.TryParse(pair[0], out ulong passiveId) || !int.TryParse(pair[1], out int point))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (point < 0)
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                passivePointMap[passiveId] = point;
            }
        }

        List<(int instanceID, int entityID, int quantity)> pocketEntries = new List<(int, int, int)>();
        // Each D entry needs exactly three integers. Their ranges are not checked here, and the
        // readers later narrow quantity to sbyte.
        if (map.TryGetValue("D", out string pocketToken) && !string.IsNullOrWhiteSpace(pocketToken))
        {
            string[] pocketParts = pocketToken.Split(new[] { ';' }, StringSplitOptions.None);
            foreach (string raw in pocketParts)
            {
                string[] chunks = raw.Split(new[] { ',' }, StringSplitOptions.None);
                if (chunks.Length != 3)
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (!int.TryParse(chunks[0], out int instanceID))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (!int.TryParse(chunks[1], out int entityID))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (!int.TryParse(chunks[2], out int quantity))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }

                pocketEntries.Add((instanceID, entityID, quantity));
            }
        }

        // B defaults to 1 when absent, matching the exporter; a value that is present but not an
        // integer fails.
        int dropBonus = 1;
        if (map.TryGetValue("B", out string bonusToken) && !int.TryParse(bonusToken, out dropBonus))
        {
            return TryFailPasteValidation(out errorMessage, parseError);
        }

        List<(string category, int value)> fruitEntries = new List<(string, int)>();
        // Each R entry needs a category that is non-blank after unescaping and an integer value.
        // Whether the category exists is checked later, and an unknown one only skips that entry.
        if (map.TryGetValue("R", out string fruitToken) && !string.IsNullOrWhiteSpace(fruitToken))
        {
            string[] fruitParts = fruitToken.Split(new[] { ';' }, StringSplitOptions.None);
            foreach (string raw in fruitParts)
            {
                string[] chunks = raw.Split(new[] { ',' }, StringSplitOptions.None);
                if (chunks.Length != 2)
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                if (!int.TryParse(chunks[1], out int value))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                string category = SafeUriUnescape(chunks[0]);
                if (string.IsNullOrWhiteSpace(category))
                {
                    return TryFailPasteValidation(out errorMessage, parseError);
                }
                fruitEntries.Add((category, value));
            }
        }

        // Favorite candidates and valid category ids are gathered before any write, using the
        // shared charm filter.
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        HashSet<int> availableFavoriteItemIds = new HashSet<int>();
        foreach (int id in itemIDArray)
        {
            ItemEntity entity = ItemDatabase.FindItemById(id);
            if (entity.rarity == EItemRarity.Eternal || entity.type != EItemType.Charm || entity.activeType == EItemActiveType.Hidden)
            {
                continue;
            }
            if (entity.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
            {
                continue;
            }
            availableFavoriteItemIds.Add(id);
        }

        ItemCategoryEntity[] allCategories = ItemDatabase.GetAllItemCategory();
        HashSet<string> validCategoryIDs = new HashSet<string>();
        foreach (ItemCategoryEntity category in allCategories)
        {
            validCategoryIDs.Add(category.id);
        }

        //시작 무기
        bool hasStartWeaponCorrection = false;

        // A weapon id that is neither a listed base weapon nor the random weapon becomes 0. This
        // counts as a correction only if the id was not 0 already. The slot stores the normalized
        // id, and randomWeaponEntity must be assigned.
        UI_JournalContent_Weapon.BaseWeaponData weaponPair = baseWeaponDatas.FirstOrDefault(b => b.weaponEntity.id == weaponID);
        if (weaponPair == null && weaponID != randomWeaponEntity.id)
        {
            if (weaponID != 0)
            {
                hasStartWeaponCorrection = true;
            }
            weaponID = 0;
        }

        SaveManager.Current.SetInt(forwardKey + "StartingWeaponID", weaponID);

        //여긴 random weapon id가 들어가게 되는 상황을 대비한 처리임
        if (weaponID == randomWeaponEntity.id)
        {
            //말포테스는 별도 처리(모든 무기 보유한 경우에만 장착 가능)
            bool hasAll = true;
            // The random weapon is applied only when every base weapon with a non-empty unlock key
            // has its destiny switch set. Otherwise the applied weapon becomes 0 while the slot
            // keeps the random id.
            foreach (UI_JournalContent_Weapon.BaseWeaponData baseWeaponData in baseWeaponDatas)
            {
                if (baseWeaponData.unlockKey != "")
                {
                    if (!SwitchManager.GetDestinySwitch(baseWeaponData.unlockKey))
                    {
                        hasAll = false;
                        break;
                    }
                }
            }

            if (hasAll)
            {
                SaveManager.Current.SetInt("StartingWeaponID", weaponID);
            }
            else
            {
                hasStartWeaponCorrection = true;
                SaveManager.Current.SetInt("StartingWeaponID", 0);
            }
        }
        else
        {
            //일반 무기
            bool hasAll = true;
            // A base weapon is applied if it has no unlock key or its switch is set. Id 0 has no
            // base data and is applied as it is.
            UI_JournalContent_Weapon.BaseWeaponData targetData = baseWeaponDatas.FirstOrDefault(b => b.weaponEntity.id == weaponID);
            if (targetData != null && targetData.unlockKey != "")
            {
                hasAll = SwitchManager.GetDestinySwitch(targetData.unlockKey);
            }

            if (hasAll)
            {
                SaveManager.Current.SetInt("StartingWeaponID", weaponID);
            }
            else
            {
                hasStartWeaponCorrection = true;
                SaveManager.Current.SetInt("StartingWeaponID", 0);
            }
        }

        //코스튬
        SaveManager.Current.SetString(forwardKey + "PlayerCostume", costumeID);
        // The slot stores the pasted costume and skin as given. Only the unprefixed copies,
        // written after ValidateAndCorrectCostume, are corrected.
        SaveManager.Current.SetString(forwardKey + "PlayerCostume_CurrentSkin_" + costumeID, skinID);

        bool hasCostumeCorrection = ValidateAndCorrectCostume(ref costumeID, ref skinID);

        SaveManager.Current.SetString("PlayerCostume", costumeID);
        SaveManager.Current.SetString("PlayerCostume_CurrentSkin_" + costumeID, skinID);

        //즐겨찾기
        bool hasFavoriteCorrection = false;

        string favoriteKey = forwardKey + "Item_Favorite_";
        string savedFavoriteKey = "Item_Favorite_";
        // Every candidate favorite is first cleared in both key sets, so favorites missing from
        // the paste end up off. Pasted ids outside the candidate set are dropped silently.
        // Candidates the player has not unlocked are kept in the slot but not applied, and that
        // flags a correction.
        foreach (int itemId in availableFavoriteItemIds)
        {
            SaveManager.Current.SetBool(savedFavoriteKey + itemId.ToString(), false);
            SaveManager.Current.SetBool(favoriteKey + itemId.ToString(), false);
        }

        foreach (int itemId in favoriteItemIDs)
        {
            if (!availableFavoriteItemIds.Contains(itemId))
            {
                continue;
            }

            SaveManager.Current.SetBool(favoriteKey + itemId.ToString(), true);

            if (playerSpawner.unlockedCharms.Contains(itemId))
            {
                SaveManager.Current.SetBool(savedFavoriteKey + itemId.ToString(), true);
            }
            else
            {
                hasFavoriteCorrection = true;
            }
        }

        //패시브
        bool hasPassiveCorrection = false;

        IEnumerable<PassiveEntity> allPassives = PassiveDatabase.GetAll();
        string passiveKey = forwardKey + "PassivePoint_";
        string savedPassiveKey = "PassivePoint_";
        // All passives are zeroed in both key sets. The slot then gets every pasted pair as given,
        // including ids that match no passive.
        foreach (PassiveEntity passive in allPassives)
        {
            SaveManager.Current.SetInt(passiveKey + passive.id.ToString(), 0);
            SaveManager.Current.SetInt(savedPassiveKey + passive.id.ToString(), 0);
        }

        foreach (var pair in passivePointMap)
        {
            SaveManager.Current.SetInt(forwardKey + "PassivePoint_" + pair.Key.ToString(), pair.Value);
        }

        //유효성 체크
        int remainPoint = playerAvatar.maxPassivePoint;
        // Applied points are capped by the player's maxPassivePoint and used up in the map's
        // enumeration order. Unknown or locked passives are skipped, and the loop stops once no
        // points remain. Example: max 10, passive A with 6 and passive B with 7 apply 6, then
        // min(7, 4) = 4, which flags a correction.
        foreach (var pair in passivePointMap)
        {
            PassiveEntity passive = allPassives.FirstOrDefault(p => p.id == pair.Key);
            if (passive == null)
            {
                hasPassiveCorrection = true;
                continue;
            }

            //해금 여부 체크
            if (!passive.isDefault && !ScreenFader.Instance.IsTestMode &&
                !SwitchManager.GetDestinySwitch(string.Format("Passive_{0}_Unlocked", passive.id)))
            {
                hasPassiveCorrection = true;
                continue;
            }

            if (remainPoint <= 0)
            {
                hasPassiveCorrection = true;
                break;
            }

            int appliedPoint = Mathf.Min(pair.Value, remainPoint);
            if (appliedPoint < pair.Value)
            {
                hasPassiveCorrection = true;
            }
            remainPoint -= appliedPoint;

            SaveManager.Current.SetInt(savedPassiveKey + pair.Key.ToString(), appliedPoint);
        }

        //차원 포켓
        bool hasDimensionPocketCorrection = false;
        int validPocketCount = 0;

        // Every pasted entry goes to the slot at its own index, but only entries whose charm is
        // unlocked go to the unprefixed keys, packed from index 0. Example: A (unlocked), B
        // (locked), C (unlocked) give a slot count of 3 and applied entries 0:A and 1:C with a
        // count of 2.
        for (int i = 0; i < pocketEntries.Count; i++)
        {
            SaveManager.Current.SetInt(forwardKey + string.Format("DimensionPocket{0}_InstanceID", i), pocketEntries[i].instanceID);
            SaveManager.Current.SetInt(forwardKey + string.Format("DimensionPocket{0}_EntityID", i), pocketEntries[i].entityID);
            SaveManager.Current.SetInt(forwardKey + string.Format("DimensionPocket{0}_Quantity", i), pocketEntries[i].quantity);

            if (!playerSpawner.unlockedCharms.Contains(pocketEntries[i].entityID))
            {
                hasDimensionPocketCorrection = true;
            }
            else
            {
                SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_InstanceID", validPocketCount), pocketEntries[i].instanceID);
                SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_EntityID", validPocketCount), pocketEntries[i].entityID);
                SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_Quantity", validPocketCount), pocketEntries[i].quantity);
                validPocketCount++;
            }
        }
        // The two counts differ when entries were dropped. Applied entries beyond validPocketCount
        // are not deleted, and count-based readers ignore them.
        SaveManager.Current.SetInt(forwardKey + "DimensionPocketCount", pocketEntries.Count);
        SaveManager.Current.SetInt("DimensionPocketCount", validPocketCount);

        //과일 꼬치 스킬
        bool hasFruitCorrection = false;
        // The drop bonus is written unchecked to both key sets.
        SaveManager.Current.SetInt(forwardKey + "FruitSkewer_AdaptiveItemDropBonus", dropBonus);
        SaveManager.Current.SetInt("FruitSkewer_AdaptiveItemDropBonus", dropBonus);

        int validFruitCount = 0;
        // Fruits with unknown categories are dropped from both key sets. The rest are packed from
        // index 0 in both, so the slot and applied lists match.
        for (int i = 0; i < fruitEntries.Count; i++)
        {
            if (!validCategoryIDs.Contains(fruitEntries[i].category))
            {
                hasFruitCorrection = true;
                continue;
            }

            SaveManager.Current.SetString(forwardKey + string.Format("FruitSkewer_Fruit{0}_Category", validFruitCount), fruitEntries[i].category);
            SaveManager.Current.SetString(string.Format("FruitSkewer_Fruit{0}_Category", validFruitCount), fruitEntries[i].category);
            SaveManager.Current.SetInt(forwardKey + string.Format("FruitSkewer_Fruit{0}_Value", validFruitCount), fruitEntries[i].value);
            SaveManager.Current.SetInt(string.Format("FruitSkewer_Fruit{0}_Value", validFruitCount), fruitEntries[i].value);
            validFruitCount++;
        }

        SaveManager.Current.SetInt(forwardKey + "FruitSkewer_FruitCount", validFruitCount);
        SaveManager.Current.SetInt("FruitSkewer_FruitCount", validFruitCount);

        // The report always starts with the success line. A bulleted section follows only when
        // some area was corrected, each bullet pairing a localized area title with its error
        // string. The whole text then passes through KeywordDatabase.Convert.
        StringBuilder messageBuilder = new StringBuilder();
        messageBuilder.AppendLine(pastePresetSuccessString.ToString());

        if (hasStartWeaponCorrection || hasCostumeCorrection ||
            hasFavoriteCorrection || hasPassiveCorrection ||
            hasDimensionPocketCorrection || hasFruitCorrection)
        {
            messageBuilder.AppendLine();
            messageBuilder.AppendLine(applyPresetPartiallyFailedString.ToString());
            messageBuilder.AppendLine();

            if (hasStartWeaponCorrection)
            {
                string weaponTitle = Loc._("Weapon");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", weaponTitle, weaponErrorString));
            }
            if (hasCostumeCorrection)
            {
                string costumeTitle = Loc._("UI_CostumePanel");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", costumeTitle, costumeErrorString));
            }
            if (hasFavoriteCorrection)
            {
                string favoriteTitle = Loc._("Favorite");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", favoriteTitle, favoriteErrorString));
            }
            if (hasPassiveCorrection)
            {
                string passiveTitle = Loc._("Talent");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", passiveTitle, passiveErrorString));
            }
            if (hasDimensionPocketCorrection)
            {
                string dimensionPocketTitle = Loc._("UI_DimensionPocket");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", dimensionPocketTitle, dimensionPocketErrorString));
            }
            if (hasFruitCorrection)
            {
                string fruitTitle = Loc._("UI_Fruit");
                messageBuilder.AppendLine(string.Format("- <indent=10>{0}: {1}</indent>", fruitTitle, fruitSkewerErrorString));
            }
        }

        errorMessage = KeywordDatabase.Convert(messageBuilder.ToString(), true, true, true);
        return true;
    }

    /// <summary>
    /// Accepts only trimmed text that begins with the header under ordinal comparison. The rest,
    /// trimmed again, is decoded as a compressed payload; anything else returns an empty string.
    /// </summary>
    private static string TryDecodeClipboardPreset(string rawData)
    {
        string text = rawData.Trim();

        if (text.StartsWith(PresetObfuscatedCompressedHeader, StringComparison.Ordinal))
        {
            return DeobfuscatePresetData(text.Substring(PresetObfuscatedCompressedHeader.Length).Trim(), true);
        }

        return "";
    }

    /// <summary>
    /// Empty input returns an empty string. Otherwise the UTF-8 bytes are gzipped when compress is
    /// set, each byte is XORed with key byte i modulo the key length, and the result is Base64
    /// encoded. XOR with the same key undoes itself, so the decoder below repeats the loop before
    /// decompressing.
    /// </summary>
    private static string ObfuscatePresetData(string plainData, bool compress)
    {
        if (string.IsNullOrEmpty(plainData))
        {
            return "";
        }

        byte[] data = System.Text.Encoding.UTF8.GetBytes(plainData);
        if (compress)
        {
            data = CompressBytes(data);
        }

        byte[] key = System.Text.Encoding.UTF8.GetBytes(PresetObfuscationKey);
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (byte)(data[i] ^ key[i % key.Length]);
        }

        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Reverses the encoder: Base64 decode, XOR with the same key, then gunzip. Any exception, such
    /// as invalid Base64 or a damaged gzip stream, returns an empty string. Bytes that are not
    /// valid UTF-8 do not throw here; they become replacement characters and then fail the parser's
    /// header check.
    /// </summary>
    private static string DeobfuscatePresetData(string obfuscatedPayload, bool compressed)
    {
        if (string.IsNullOrWhiteSpace(obfuscatedPayload))
        {
            return "";
        }

        try
        {
            byte[] data = Convert.FromBase64String(obfuscatedPayload);
            byte[] key = System.Text.Encoding.UTF8.GetBytes(PresetObfuscationKey);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ key[i % key.Length]);
            }

            if (compressed)
            {
                data = DecompressBytes(data);
            }

            return System.Text.Encoding.UTF8.GetString(data);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The gzip stream is created with leaveOpen set and disposed before ToArray. Disposing writes
    /// the final block and footer into the memory stream; reading the buffer while gzip was still
    /// open would miss them.
    /// </summary>
    private static byte[] CompressBytes(byte[] data)
    {
        using (MemoryStream outputStream = new MemoryStream())
        {
            using (GZipStream gzip = new GZipStream(outputStream, System.IO.Compression.CompressionLevel.Optimal, true))
            {
                gzip.Write(data, 0, data.Length);
            }

            return outputStream.ToArray();
        }
    }

    /// <summary>
    /// Reads the whole decompressed stream into memory. Data that is not gzip throws, and the
    /// caller catches it.
    /// </summary>
    private static byte[] DecompressBytes(byte[] data)
    {
        using (MemoryStream inputStream = new MemoryStream(data))
        using (GZipStream gzip = new GZipStream(inputStream, CompressionMode.Decompress))
        using (MemoryStream outputStream = new MemoryStream())
        {
            gzip.CopyTo(outputStream);
            return outputStream.ToArray();
        }
    }

    /// <summary>
    /// Null or empty input returns an empty string; if unescaping throws, the raw text is returned
    /// unchanged.
    /// </summary>
    private static string SafeUriUnescape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// Lets each validation failure set the message and return false in a single statement.
    /// </summary>
    private static bool TryFailPasteValidation(out string targetErrorMessage, string message)
    {
        targetErrorMessage = message;
        return false;
    }

    /// <summary>
    /// Copies all six data groups from one key prefix to another; an empty prefix means the
    /// unprefixed applied keys. Entries in the destination beyond the copied counts are not
    /// removed. Only this wrapper saves, and only when save is true.
    /// </summary>
    private void CopyPresetData(string fromForwardKey, string toForwardKey, bool save = true)
    {
        CopyWeaponData(fromForwardKey, toForwardKey);
        CopyFavoriteData(fromForwardKey, toForwardKey);
        CopyCostumeData(fromForwardKey, toForwardKey);
        CopyPassivesData(fromForwardKey, toForwardKey);
        CopyDimensionPocketData(fromForwardKey, toForwardKey);
        CopyFruitSkewerData(fromForwardKey, toForwardKey);

        if (save)
        {
            SaveManager.Save();
        }
    }

    private void CopyWeaponData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        int weaponID = SaveManager.Current.GetInt(fromForwardKey + "StartingWeaponID", 0);
        SaveManager.Current.SetInt(toForwardKey + "StartingWeaponID", weaponID);

        if (save)
        {
            SaveManager.Save();
        }
    }

    /// <summary>
    /// Copies the favorite flag of each candidate charm. Charms outside the shared filter keep
    /// whatever value the destination had.
    /// </summary>
    private void CopyFavoriteData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        //아이템 즐겨찾기
        string otherKey = fromForwardKey + "Item_Favorite_";
        string selfKey = toForwardKey + "Item_Favorite_";
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);

            if (target.rarity != EItemRarity.Eternal && target.type == EItemType.Charm && target.activeType != EItemActiveType.Hidden)
            {
                if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
                {
                    continue;
                }

                bool isFavorite = SaveManager.Current.GetBool(otherKey + id.ToString(), false);
                SaveManager.Current.SetBool(selfKey + id.ToString(), isFavorite);
            }
        }

        if (save)
        {
            SaveManager.Save();
        }
    }

    /// <summary>
    /// Copies the costume id and only that costume's skin key; skin keys for other costumes in the
    /// destination are left untouched.
    /// </summary>
    private void CopyCostumeData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        //코스튬 및 코스튬 스킨
        string costumeID = SaveManager.Current.GetString(fromForwardKey + "PlayerCostume", "PinkRabbit");
        SaveManager.Current.SetString(toForwardKey + "PlayerCostume", costumeID);

        string costumeSkinID = SaveManager.Current.GetString(fromForwardKey + "PlayerCostume_CurrentSkin_" + costumeID, "");
        SaveManager.Current.SetString(toForwardKey + "PlayerCostume_CurrentSkin_" + costumeID, costumeSkinID);

        if (save)
        {
            SaveManager.Save();
        }
    }

    private void CopyPassivesData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        //패시브 복사
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            int point = SaveManager.Current.GetInt(fromForwardKey + "PassivePoint_" + passive.id.ToString(), 0);
            SaveManager.Current.SetInt(toForwardKey + "PassivePoint_" + passive.id.ToString(), point);
        }

        if (save)
        {
            SaveManager.Save();
        }
    }

    /// <summary>
    /// Copies the count and then each entry, using -1, -1 and 1 as the defaults for missing keys.
    /// </summary>
    private void CopyDimensionPocketData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        //차원 포켓 복사
        int dimensionPocketCount = SaveManager.Current.GetInt(fromForwardKey + "DimensionPocketCount", 0);
        SaveManager.Current.SetInt(toForwardKey + "DimensionPocketCount", dimensionPocketCount);
        for (int i = 0; i < dimensionPocketCount; i++)
        {
            int idx = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_InstanceID", i), -1);
            int pocketEntityID = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_EntityID", i), -1);
            int quantity = SaveManager.Current.GetInt(fromForwardKey + string.Format("DimensionPocket{0}_Quantity", i), 1);

            SaveManager.Current.SetInt(toForwardKey + string.Format("DimensionPocket{0}_InstanceID", i), idx);
            SaveManager.Current.SetInt(toForwardKey + string.Format("DimensionPocket{0}_EntityID", i), pocketEntityID);
            SaveManager.Current.SetInt(toForwardKey + string.Format("DimensionPocket{0}_Quantity", i), quantity);
        }

        if (save)
        {
            SaveManager.Save();
        }
    }

    /// <summary>
    /// Copies the drop bonus (default 1), the fruit count and each fruit's category and value.
    /// </summary>
    private void CopyFruitSkewerData(string fromForwardKey, string toForwardKey, bool save = false)
    {
        //과일 꼬치 복사
        int adaptiveItemDropBonus = SaveManager.Current.GetInt(fromForwardKey + "FruitSkewer_AdaptiveItemDropBonus", 1);
        SaveManager.Current.SetInt(toForwardKey + "FruitSkewer_AdaptiveItemDropBonus", adaptiveItemDropBonus);

        int count = SaveManager.Current.GetInt(fromForwardKey + "FruitSkewer_FruitCount", 0);
        SaveManager.Current.SetInt(toForwardKey + "FruitSkewer_FruitCount", count);

        for (int i = 0; i < count; i++)
        {
            string category = SaveManager.Current.GetString(fromForwardKey + string.Format("FruitSkewer_Fruit{0}_Category", i), "");
            SaveManager.Current.SetString(toForwardKey + string.Format("FruitSkewer_Fruit{0}_Category", i), category);

            int value = SaveManager.Current.GetInt(fromForwardKey + string.Format("FruitSkewer_Fruit{0}_Value", i), 0);
            SaveManager.Current.SetInt(toForwardKey + string.Format("FruitSkewer_Fruit{0}_Value", i), value);
        }

        if (save)
        {
            SaveManager.Save();
        }
    }

    /// <summary>
    /// Stores the player's current pocket capacity under the given prefix, so
    /// UpdateDimensionPocketInfo can check that slot without the player. The value only fits the
    /// slot once the player has applied that slot's setup, which is why most callers run it in an
    /// UpdateCurrentPlayer callback.
    /// </summary>
    private void RefreshUICachedDimensionPocketStorage(string targetForwardKey)
    {
        //차원 보관함 용량 갱신
        int count = playerAvatar.Inventory.dimensionPocket;
        SaveManager.Current.SetInt(targetForwardKey + "UICachedDimensionPocketStorage", count);
    }

    /// <summary>
    /// Stores the player's FRUITCOUNT custom stat. UpdateFruitSkewerInfo adds it to the
    /// fruitSkewerDefaultCount constant to get the slot's fruit capacity.
    /// </summary>
    private void RefreshUICachedFruitSkewerAdditionalCount(string targetForwardKey)
    {
        //과일 꼬치 추가수치 갱신
        int fruitCount = playerAvatar.GetCustomStatUnsafe("FRUITCOUNT");
        SaveManager.Current.SetInt(targetForwardKey + "UICachedFruitSkewerAdditionalCount", fruitCount);
    }

    /// <summary>
    /// Clears the snapshot and refills it from the unprefixed keys, covering the same groups and
    /// the same favorite filter as CopyPresetData. Only the skin of the current costume is
    /// captured.
    /// </summary>
    private void CurrentSetupBackup()
    {
        currentSetupBackup.Clear();

        //WeaponData
        currentSetupBackup["StartingWeaponID"] = SaveManager.Current.GetInt("StartingWeaponID", 0);

        //FavoriteData
        string savedFavoriteKey = "Item_Favorite_";
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);
            if (target.rarity != EItemRarity.Eternal && target.type == EItemType.Charm && target.activeType != EItemActiveType.Hidden)
            {
                if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
                {
                    continue;
                }

                currentSetupBackup[savedFavoriteKey + id.ToString()] = SaveManager.Current.GetBool(savedFavoriteKey + id.ToString(), false);
            }
        }

        //CoustumeData
        string playerCoustumeID = SaveManager.Current.GetString("PlayerCostume", "PinkRabbit");
        currentSetupBackup["PlayerCostume"] = playerCoustumeID;
        currentSetupBackup["PlayerCostume_CurrentSkin_" + playerCoustumeID] = SaveManager.Current.GetString("PlayerCostume_CurrentSkin_" + playerCoustumeID, "");

        //PassivesData
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            string keyName = "PassivePoint_" + passive.id.ToString();
            currentSetupBackup[keyName] = SaveManager.Current.GetInt(keyName, 0);
        }

        //DimensionPocketData
        int dimensionPocketCount = SaveManager.Current.GetInt("DimensionPocketCount", 0);
        currentSetupBackup["DimensionPocketCount"] = dimensionPocketCount;
        for (int i = 0; i < dimensionPocketCount; i++)
        {
            currentSetupBackup[string.Format("DimensionPocket{0}_InstanceID", i)] = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_InstanceID", i), -1);
            currentSetupBackup[string.Format("DimensionPocket{0}_EntityID", i)] = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_EntityID", i), -1);
            currentSetupBackup[string.Format("DimensionPocket{0}_Quantity", i)] = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_Quantity", i), 1);
        }

        //FruitSkewerData
        currentSetupBackup["FruitSkewer_AdaptiveItemDropBonus"] = SaveManager.Current.GetInt("FruitSkewer_AdaptiveItemDropBonus", 1);

        int count = SaveManager.Current.GetInt("FruitSkewer_FruitCount", 0);
        currentSetupBackup["FruitSkewer_FruitCount"] = count;
        for (int i = 0; i < count; i++)
        {
            currentSetupBackup[string.Format("FruitSkewer_Fruit{0}_Category", i)] = SaveManager.Current.GetString(string.Format("FruitSkewer_Fruit{0}_Category", i), "");
            currentSetupBackup[string.Format("FruitSkewer_Fruit{0}_Value", i)] = SaveManager.Current.GetInt(string.Format("FruitSkewer_Fruit{0}_Value", i), 0);
        }
    }

    /// <summary>
    /// Does nothing if no snapshot has been taken. Otherwise each group is written back to the
    /// unprefixed keys; a missing or wrongly typed entry falls back to the default its reader uses,
    /// and a blank costume id becomes the default costume. It neither saves nor updates the player;
    /// callers do that as needed.
    /// </summary>
    private void RestoreCurrentSetup()
    {
        if (currentSetupBackup.Count == 0)
        {
            return;
        }

        //WeaponData
        if (currentSetupBackup.TryGetValue("StartingWeaponID", out object startingWeaponIDObj) && startingWeaponIDObj is int startingWeaponID)
        {
            SaveManager.Current.SetInt("StartingWeaponID", startingWeaponID);
        }

        //FavoriteData
        string savedFavoriteKey = "Item_Favorite_";
        int[] itemIDArray = ItemDatabase.GetAllItemID();
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);
            if (target.rarity != EItemRarity.Eternal && target.type == EItemType.Charm && target.activeType != EItemActiveType.Hidden)
            {
                if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
                {
                    continue;
                }

                bool isFavorite = false;
                if (currentSetupBackup.TryGetValue(savedFavoriteKey + id.ToString(), out object isFavoriteObj) && isFavoriteObj is bool isFavoriteVal)
                {
                    isFavorite = isFavoriteVal;
                }

                SaveManager.Current.SetBool(savedFavoriteKey + id.ToString(), isFavorite);
            }
        }

        //CoustumeData
        string playerCoustumeID = "PinkRabbit";
        if (currentSetupBackup.TryGetValue("PlayerCostume", out object playerCoustumeIDObj) && playerCoustumeIDObj is string playerCoustumeIDVal && !string.IsNullOrWhiteSpace(playerCoustumeIDVal))
        {
            playerCoustumeID = playerCoustumeIDVal;
        }
        SaveManager.Current.SetString("PlayerCostume", playerCoustumeID);

        string playerCostumeSkinID = "";
        string targetKey = "PlayerCostume_CurrentSkin_" + playerCoustumeID;
        if (currentSetupBackup.TryGetValue(targetKey, out object costumeSkinIDObj) && costumeSkinIDObj is string costumeSkinIDVal)
        {
            playerCostumeSkinID = costumeSkinIDVal;
        }
        SaveManager.Current.SetString(targetKey, playerCostumeSkinID);

        //PassivesData
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            string keyName = "PassivePoint_" + passive.id.ToString();
            int point = 0;
            if (currentSetupBackup.TryGetValue(keyName, out object pointObj) && pointObj is int pointVal)
            {
                point = pointVal;
            }

            SaveManager.Current.SetInt(keyName, point);
        }

        //DimensionPocketData
        int dimensionPocketCount = 0;
        if (currentSetupBackup.TryGetValue("DimensionPocketCount", out object dimensionPocketCountObj) && dimensionPocketCountObj is int dimensionPocketCountVal)
        {
            dimensionPocketCount = dimensionPocketCountVal;
        }
        SaveManager.Current.SetInt("DimensionPocketCount", dimensionPocketCount);

        for (int i = 0; i < dimensionPocketCount; i++)
        {
            //instanceID
            int pocketInstanceID = -1;
            if (currentSetupBackup.TryGetValue(string.Format("DimensionPocket{0}_InstanceID", i), out object pocketInstanceIDObj) && pocketInstanceIDObj is int pocketInstanceIDVal)
            {
                pocketInstanceID = pocketInstanceIDVal;
            }
            SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_InstanceID", i), pocketInstanceID);

            //entityID
            int entityID = -1;
            if (currentSetupBackup.TryGetValue(string.Format("DimensionPocket{0}_EntityID", i), out object entityIDObj) && entityIDObj is int entityIDVal)
            {
                entityID = entityIDVal;
            }
            SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_EntityID", i), entityID);

            //quantity
            int quantity = 1;
            if (currentSetupBackup.TryGetValue(string.Format("DimensionPocket{0}_Quantity", i), out object quantityObj) && quantityObj is int quantityVal)
            {
                quantity = quantityVal;
            }
            SaveManager.Current.SetInt(string.Format("DimensionPocket{0}_Quantity", i), quantity);
        }

        //FruitSkewerData
        int adaptiveItemDropBonus = 1;
        if (currentSetupBackup.TryGetValue("FruitSkewer_AdaptiveItemDropBonus", out object adaptiveItemDropBonusObj) && adaptiveItemDropBonusObj is int adaptiveItemDropBonusVal)
        {
            adaptiveItemDropBonus = adaptiveItemDropBonusVal;
        }
        SaveManager.Current.SetInt("FruitSkewer_AdaptiveItemDropBonus", adaptiveItemDropBonus);

        int count = 0;
        if (currentSetupBackup.TryGetValue("FruitSkewer_FruitCount", out object countObj) && countObj is int countVal)
        {
            count = countVal;
        }
        SaveManager.Current.SetInt("FruitSkewer_FruitCount", count);

        for (int i = 0; i < count; i++)
        {
            //category
            string category = "";
            if (currentSetupBackup.TryGetValue(string.Format("FruitSkewer_Fruit{0}_Category", i), out object categoryObj) && categoryObj is string categoryVal)
            {
                category = categoryVal;
            }
            SaveManager.Current.SetString(string.Format("FruitSkewer_Fruit{0}_Category", i), category);

            //value
            int value = 0;
            if (currentSetupBackup.TryGetValue(string.Format("FruitSkewer_Fruit{0}_Value", i), out object valueObj) && valueObj is int valueVal)
            {
                value = valueVal;
            }
            SaveManager.Current.SetInt(string.Format("FruitSkewer_Fruit{0}_Value", i), value);
        }
    }

    /// <summary>
    /// Pushes the unprefixed keys to the player: networked default weapon, costume and skin,
    /// equipped weapon, passives, dimension pocket and fruit skewer bonus. With startCoroutine true
    /// it also starts the lockout, and onComplete runs when the lockout ends; with false,
    /// onComplete is never invoked. With no avatar or local storage it returns before doing either.
    /// </summary>
    private void UpdateCurrentPlayer(Action onComplete = null, bool startCoroutine = true)
    {
        if (playerAvatar == null || playerLocalDataStorage == null)
        {
            return;
        }

        if (startCoroutine)
        {
            // The coroutine's first step only disables interaction and then yields, so the
            // callback runs about 0.2 s after the writes below.
            waitChangePlayerInfoCoroutine = StartCoroutine(WaitChangePlayerInfoCoroutine(onComplete));
        }

        //---------적용---------
        //시작 무기
        playerLocalDataStorage.NetworkdefaultWeapon = SaveManager.Current.GetInt("StartingWeaponID", 0);

        //코스튬 및 코스튬 스킨
        string costumeID = SaveManager.Current.GetString("PlayerCostume", "PinkRabbit");
        string costumeSkinID = SaveManager.Current.GetString("PlayerCostume_CurrentSkin_" + costumeID, "");
        // An empty skin means the costume's default skin. It is resolved here so the networked
        // value and EquipCostume get a real skin id whenever a default exists.
        if (string.IsNullOrWhiteSpace(costumeSkinID))
        {
            //기본 스킨으로 변경
            CostumeSkinEntity defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(costumeID);
            if (defaultSkin)
            {
                costumeSkinID = defaultSkin.skinID;
            }
        }
        playerLocalDataStorage.NetworkdefaultCostume = costumeID;
        playerLocalDataStorage.NetworkdefaultCostumeSkin = costumeSkinID;
        playerAvatar.EquipCostume(costumeID, costumeSkinID);

        // A costume with a default weapon overrides the saved starting weapon for the equipped
        // weapon only; NetworkdefaultWeapon above still holds the saved id. The costume id must
        // resolve, since costume is dereferenced.
        CostumeEntity costume = CostumeDatabase.FindCostumeByID(costumeID);
        if (playerAvatar.TryGetComponent(out WeaponControllerSimple wcs))
        {
            if (costume.defaultWeapon)
            {
                wcs.EquipWeapon(false, costume.defaultWeapon.id);
            }
            else
            {
                wcs.EquipWeapon(false, playerLocalDataStorage.defaultWeapon);
            }
        }

        //passives
        IEnumerable<PassiveEntity> allPassives = PassiveDatabase.GetAll();
        List<PlayerAvatar.PassiveStatSaveData> passiveData = new List<PlayerAvatar.PassiveStatSaveData>();
        foreach (PassiveEntity passive in allPassives)
        {
            int point = SaveManager.Current.GetInt("PassivePoint_" + passive.id.ToString(), 0);
            if (point > 0)
            {
                passiveData.Add(new PlayerAvatar.PassiveStatSaveData()
                {
                    id = passive.id,
                    point = point
                });
            }
        }

        // Passives are reset and then reloaded through the avatar's commands, sending only entries
        // with positive points.
        playerAvatar.CmdResetPassiveStat();
        playerAvatar.CmdLoadPassiveStat(passiveData.ToArray());

        //dimension pocket
        int dimensionPocketCount = SaveManager.Current.GetInt("DimensionPocketCount", 0);
        List<ItemMetadata> dimensionPockets = new List<ItemMetadata>();
        // Entries with a negative entity id are skipped. Quantity is narrowed to sbyte, so only
        // values from -128 to 127 keep their value.
        for (int i = 0; i < dimensionPocketCount; i++)
        {
            int idx = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_InstanceID", i), -1);
            int pocketEntityID = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_EntityID", i), -1);
            int quantity = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_Quantity", i), 1);
            if (pocketEntityID >= 0)
            {
                dimensionPockets.Add(new ItemMetadata(idx, pocketEntityID, (sbyte)quantity));
            }
        }
        playerLocalDataStorage.UpdateDimensionPocket(dimensionPockets);

        //fruit skewer pocket
        playerLocalDataStorage.UpdateFruitSkewerBonus();
    }

    /// <summary>
    /// Blocks panel interaction for about 0.2 s of accumulated frame time, clears the field, then
    /// runs the callback. If the panel closes first, OnClosed stops the coroutine and undoes the
    /// block, and the callback is dropped.
    /// </summary>
    private IEnumerator WaitChangePlayerInfoCoroutine(Action onComplete = null)
    {
        IncreaseInteractable(false);

        float time = 0f;
        while (time < 0.2f)
        {
            time += Time.deltaTime;
            yield return null;
        }

        IncreaseInteractable(true);
        // Cleared before the callback runs, so a callback that starts another update keeps the new
        // coroutine's reference.
        waitChangePlayerInfoCoroutine = null;

        onComplete?.Invoke();
    }

    /// <summary>
    /// Opens a text input prefilled with the current name. The slot object and index are captured
    /// when the box opens, so the answer renames that slot. A blank answer shows a message and
    /// keeps the old name; any other answer updates the slot label, the header text and the saved
    /// PresetName key.
    /// </summary>
    public void ChangePresetName()
    {
        if (currentViewSlotIndex < 0)
        {
            return;
        }

        if (isInDungeon)
        {
            return;
        }

        PresetSlotButton presetSlot = presetSlotButtons[currentViewSlotIndex];
        string currentPresetName = presetSlot.nameText.text;
        int selectedSlotIndex = currentViewSlotIndex;

        UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().Open(
            changePresetNameString.ToString(),
            (name) =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(emptyPresetNameMessage.ToString());
                    return;
                }

                presetSlot.nameText.text = name;
                presetNameText.text = name;
                SaveManager.Current.SetString(string.Format("Preset_{0}_PresetName", selectedSlotIndex), name);
            },
            null,
            currentPresetName,
            "",
            false,
            40
        );
    }

    //프리셋 정보 UI 업데이트
    public void UpdatePresetInfo(int slotIndex, bool showError = false)
    {
        // Redraws all six info areas from one key set: "Preset_n_" for n of 0 or more, or the
        // unprefixed applied keys for a negative index. showError reaches only the pocket and
        // fruit areas, which then mark over-capacity entries instead of hiding them. Does nothing
        // without an avatar inventory.
        if (playerAvatar == null || playerAvatar.Inventory == null)
        {
            return;
        }

        // Closes the weapon selection box so it does not stay open over a redrawn slot.
        weaponSelectBox.SetActive(false);

        string forwardKey = slotIndex >= 0 ? string.Format("Preset_{0}_", slotIndex) : "";

        //즐겨찾기 구역
        UpdateFavoriteInfo(forwardKey);

        //무기 정보
        UpdateWeaponInfo(forwardKey);

        //코스튬 정보
        UpdateCostumeInfo(forwardKey);

        //패시브 정보
        UpdatePassivesInfo(forwardKey);

        //차원 포켓 정보
        UpdateDimensionPocketInfo(forwardKey, showError);

        //과일 꼬치 정보
        UpdateFruitSkewerInfo(forwardKey, showError);
    }


    [Header("Favorite Artifacts")]
    public UI_ItemIcon iconPrefab_Artifact = null;
    public UI_ItemBoxTabArtifacts artifactGroupPrefab = null;
    public Sprite unknownItemSprite = null;
    public RectTransform favoriteContentsZone = null;
    public GameObject favoriteEmptyMessage = null;
    public UI_BratavexButton favoriteEditButton = null;

    /// <summary>
    /// Icons and category groups created by the last UpdateFavoriteInfo; both are destroyed at the
    /// start of the next call.
    /// </summary>
    private List<UI_ItemIcon> favoriteIconList = new List<UI_ItemIcon>();
    private readonly List<UI_ItemBoxTabArtifacts> artifactGroups = new List<UI_ItemBoxTabArtifacts>();

    /// <summary>
    /// Groups the key set's favorite charms into instantiated category boxes. Named groups are
    /// sorted by localized name, case-insensitive in the current culture, and an uncategorized
    /// group keyed by the empty string goes last. Returns without redrawing while in a dungeon.
    /// </summary>
    public void UpdateFavoriteInfo(string forwardKey)
    {
        if (isInDungeon)
        {
            return;
        }

        foreach (UI_ItemIcon icon in favoriteIconList)
        {
            Destroy(icon.gameObject);
        }
        favoriteIconList.Clear();

        foreach (UI_ItemBoxTabArtifacts artifactGroup in artifactGroups)
        {
            if (artifactGroup)
            {
                Destroy(artifactGroup.gameObject);
            }
        }
        artifactGroups.Clear();

        Dictionary<string, List<ItemEntity>> favoriteItemsByCategory = new Dictionary<string, List<ItemEntity>>();
        List<string> favoriteCategoryOrder = new List<string>();
        List<string> itemCategoryIds = new List<string>();

        int[] itemIDArray = ItemDatabase.GetAllItemID();
        string favoriteKey = forwardKey + "Item_Favorite_";
        foreach (int id in itemIDArray)
        {
            ItemEntity target = ItemDatabase.FindItemById(id);

            if (target.rarity == EItemRarity.Eternal || target.type != EItemType.Charm || target.activeType == EItemActiveType.Hidden)
            {
                continue;
            }

            if (target.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode))
            {
                continue;
            }

            bool isFavorite = SaveManager.Current.GetBool(favoriteKey + id.ToString(), false);
            if (!isFavorite)
            {
                continue;
            }

            itemCategoryIds.Clear();
            // Duplicate category ids on one item are collapsed, so an item with several categories
            // appears once in each of them.
            if (target.categories.Count > 0)
            {
                for (int i = 0; i < target.categories.Count; i++)
                {
                    if (!itemCategoryIds.Contains(target.categories[i]))
                    {
                        itemCategoryIds.Add(target.categories[i]);
                    }
                }
            }
            else
            {
                // 未分类道具。
                itemCategoryIds.Add(string.Empty);
            }

            for (int i = 0; i < itemCategoryIds.Count; i++)
            {
                string categoryId = itemCategoryIds[i];
                if (!favoriteItemsByCategory.ContainsKey(categoryId))
                {
                    favoriteItemsByCategory[categoryId] = new List<ItemEntity>();
                    favoriteCategoryOrder.Add(categoryId);
                }

                favoriteItemsByCategory[categoryId].Add(target);
            }
        }

        // Example: categories named "beta" and "Alpha" plus an uncategorized item give the order
        // Alpha, beta, then the uncategorized group. A category id with no entity sorts by the id
        // itself.
        favoriteCategoryOrder = favoriteCategoryOrder
            .Where(c => !string.IsNullOrEmpty(c))
            .OrderBy(c =>
            {
                ItemCategoryEntity category = ItemDatabase.FindItemCategory(c);
                return category ? category.Name : c;
            }, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        if (favoriteItemsByCategory.ContainsKey(string.Empty))
        {
            favoriteCategoryOrder.Add(string.Empty);
        }

        foreach (string categoryId in favoriteCategoryOrder)
        {
            List<ItemEntity> itemList = favoriteItemsByCategory[categoryId];

            UI_ItemBoxTabArtifacts artifactGroup = Instantiate(artifactGroupPrefab, favoriteContentsZone);
            artifactGroup.gameObject.SetActive(true);
            artifactGroups.Add(artifactGroup);

            ItemCategoryEntity categoryEntity = !string.IsNullOrEmpty(categoryId) ? ItemDatabase.FindItemCategory(categoryId) : null;
            if (categoryEntity)
            {
                if (artifactGroup.comboImage)
                {
                    artifactGroup.comboImage.sprite = categoryEntity.categoryIcon;
                }
                if (artifactGroup.comboText)
                {
                    artifactGroup.comboText.text = categoryEntity.Name;
                }
            }
            else
            {
                if (artifactGroup.comboImage)
                {
                    artifactGroup.comboImage.gameObject.SetActive(false);
                }
                if (artifactGroup.comboText)
                {
                    artifactGroup.comboText.text = nonCategoryItemText.ToString();
                }
            }

            // Falls back to the group's own transform when the prefab has no contents container.
            Transform contentsZone = artifactGroup.contentsContainer != null ? artifactGroup.contentsContainer : artifactGroup.transform;

            foreach (ItemEntity item in itemList)
            {
                CreateIcon(item.id, contentsZone);
            }
        }

        if (favoriteContentsZone != null)
        {
            ScrollRect scrollRect = favoriteContentsZone.GetComponentInParent<ScrollRect>();
            if (scrollRect != null)
            {
                // A normalized position of (1, 1) scrolls the rebuilt list to its top-left.
                scrollRect.normalizedPosition = Vector2.one;
            }
        }
        favoriteEmptyMessage.SetActive(favoriteIconList.Count == 0);
    }

    /// <summary>
    /// Adds one favorite icon for a charm id, using instance id -1 and quantity 1. Charms the
    /// player has not unlocked show the unknown sprite. The icon is tracked so the next redraw
    /// destroys it.
    /// </summary>
    public void CreateIcon(int id, Transform contentsZone)
    {
        UI_ItemIcon icon = Instantiate(iconPrefab_Artifact, contentsZone);
        icon.showCategory = false;
        icon.showFavorGuide = false;

        ItemMetadata tempMetadata = new ItemMetadata(-1, id, 1);

        icon.SetItem(tempMetadata, null);

        if (!playerSpawner.unlockedCharms.Contains(id))
        {
            icon.SetItemToUnkown(unknownItemSprite);
        }

        favoriteIconList.Add(icon);
    }

    /// <summary>
    /// Outside edit mode the click only shows a hint and the guide animation; each Open*Panel
    /// handler uses the same gate.
    /// </summary>
    public void OpenFavoritePanel()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        // The journal changes the unprefixed favorite keys with ignoreSave set. When it closes,
        // those flags are copied into the shown slot and the slot's favorites redrawn; with no
        // slot shown, the applied keys are redrawn instead.
        UI_JournalPanel journalPanel = UIManager.Instance.GetElement<UI_JournalPanel>();
        if (journalPanel)
        {
            journalPanel.Open();
            journalPanel.ignoreSave = true;
            journalPanel.onClosed += () =>
            {
                bool isValidSelect = currentViewSlotIndex >= 0;
                //가장 마지막에 선택한 슬롯 인덱스
                string forwardKey = isValidSelect ? string.Format("Preset_{0}_", currentViewSlotIndex) : "";

                if (isValidSelect)
                {
                    CopyFavoriteData("", forwardKey);
                }

                UpdateFavoriteInfo(forwardKey);
            };
        }
    }

    /// <summary>
    /// Shows the key set's starting weapon, or the unknown sprite when it is not owned. The random
    /// weapon counts as owned only when every base weapon's unlock key is set. A base weapon needs
    /// its own switch set or no key. Any other id, including 0, counts as owned and is looked up as
    /// it is.
    /// </summary>
    public void UpdateWeaponInfo(string forwardKey)
    {
        //보유 중인 무기일 경우 해당 무기를 착용시키고 아이콘 활성화
        int weaponId = SaveManager.Current.GetInt(forwardKey + "StartingWeaponID", 0);

        bool hasWeapon = true;
        //말포테스 무기 처리
        if (weaponId == randomWeaponEntity.id)
        {
            bool hasAll = true;
            foreach (UI_JournalContent_Weapon.BaseWeaponData baseWeaponData in this.baseWeaponDatas)
            {
                if (baseWeaponData.unlockKey != "")
                {
                    if (!SwitchManager.GetDestinySwitch(baseWeaponData.unlockKey))
                    {
                        hasAll = false;
                        break;
                    }
                }
            }

            if (!hasAll)
            {
                hasWeapon = false;
            }
        }
        else
        {
            UI_JournalContent_Weapon.BaseWeaponData weaponBaseData = baseWeaponDatas.FirstOrDefault(b => b.weaponEntity.id == weaponId);
            if (weaponBaseData != null && weaponBaseData.unlockKey != "")
            {
                hasWeapon = SwitchManager.GetDestinySwitch(weaponBaseData.unlockKey);
            }
        }

        if (hasWeapon)
        {
            WeaponEntity weaponEntity = WeaponDatabase.FindWeaponById(weaponId);
            weaponIcon.SetWeapon(weaponEntity);
        }
        else
        {
            //보유하지 않은 경우 초기화 로직
            weaponIcon.SetWeapon(null);
            weaponIcon.SetWeaponToUnknown(unknownWeaponSprite);
        }
    }

    [Header("Weapon")]
    public UI_WeaponIcon weaponIcon = null;
    private Sprite unknownWeaponSprite = null;
    public GameObject weaponSelectBox = null;
    public UI_WeaponIcon weaponSelectIcon = null;
    public WeaponEntity randomWeaponEntity = null;

    /// <summary>
    /// Selection icon per weapon entity, built in Start; OpenWeaponSelectBox shows or hides each
    /// one.
    /// </summary>
    private Dictionary<WeaponEntity, UI_WeaponIcon> weaponSelectIcons = new Dictionary<WeaponEntity, UI_WeaponIcon>();

    public List<UI_JournalContent_Weapon.BaseWeaponData> baseWeaponDatas = new List<UI_JournalContent_Weapon.BaseWeaponData>();

    /// <summary>
    /// True while the selection box is shown; CloseFromEsc uses it to close the box before the
    /// panel.
    /// </summary>
    public bool IsWeaponSelectBoxOpened
    {
        get
        {
            return weaponSelectBox != null && weaponSelectBox.activeSelf;
        }
    }

    /// <summary>
    /// Toggles the selection box. On opening, each base weapon icon is shown only if its unlock key
    /// is empty or its switch is set. The random weapon icon is shown only when at least six base
    /// weapon icons were shown.
    /// </summary>
    public void OpenWeaponSelectBox()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        //무기 선택 창 오픈
        if (!weaponSelectBox.activeSelf)
        {
            if (clickButtonSoundEvent)
            {
                clickButtonSoundEvent.Play();
            }

            weaponSelectBox.SetActive(true);
            weaponIcon.Showing = false;

            int openedWeaponCount = 0;
            UI_WeaponIcon randomWeaponSlotIcon = null;
            foreach (KeyValuePair<WeaponEntity, UI_WeaponIcon> weapon in weaponSelectIcons)
            {
                // Entries without base data, such as the random weapon, skip this visibility check
                // and are handled after the loop.
                UI_JournalContent_Weapon.BaseWeaponData b = baseWeaponDatas.Find(data => data.weaponEntity == weapon.Key);
                if (b != null)
                {
                    bool isOpen = true;
                    if (b.unlockKey != "")
                    {
                        isOpen = SwitchManager.GetDestinySwitch(b.unlockKey);
                    }

                    if (isOpen)
                    {
                        openedWeaponCount += 1;
                        weapon.Value.gameObject.SetActive(true);
                        weapon.Value.SetWeapon(b.weaponEntity);
                    }
                    else
                    {
                        weapon.Value.gameObject.SetActive(false);
                    }
                }

                //말포테스 무기 슬롯 참조 캐싱
                if (weapon.Key == randomWeaponEntity)
                {
                    randomWeaponSlotIcon = weapon.Value;
                }
            }

            //모든 무기 슬롯을 다 열지 않은 경우에는 말포테스 위치에 놓이지 않도록 비활성화
            if (randomWeaponSlotIcon != null)
            {
                if (openedWeaponCount >= 6)
                {
                    randomWeaponSlotIcon.gameObject.SetActive(true);
                    randomWeaponSlotIcon.SetWeapon(randomWeaponEntity);
                }
                else
                {
                    randomWeaponSlotIcon.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            weaponSelectBox.SetActive(false);
        }
    }


    [Header("Costume")]
    public UI_BratavexButton costumeButton = null;
    public Image costumeIconImage = null;
    public Image costumeBackgroundImage = null;
    public Sprite unknownCostumeSprite = null;
    public Sprite costumeSilverPlateSprite = null;
    public Sprite costumeGoldPlateSprite = null;
    public Sprite costumePlatinumPlateSprite = null;
    public TextMeshProUGUI costumeNameText = null;
    public TextMeshProUGUI costumeEffectText = null;
    public AutoScrollRect costumeScrollRect = null;
    public RectTransform costumeStartingItem = null;
    public RectTransform costumeStartingItemContentsZone = null;
    public UI_ItemIcon costumeStartingItemIcon = null;
    public GameObject costumeHardModeStab = null;
    public TextMeshProUGUI costumeHardModeStabText = null;

    public LocalizedString costumeStartingWeaponTitle = new LocalizedString("UI_CostumePanel_StartingWeapon");
    public LocalizedString costumeStartingWeaponOnly = new LocalizedString("UI_CostumePanel_StartingWeaponOnly");

    /// <summary>
    /// Starting-item icons from the last UpdateCostumeInfo, destroyed at the start of the next
    /// call.
    /// </summary>
    private List<UI_ItemIcon> costumeStartingItemIcons = new List<UI_ItemIcon>();

    /// <summary>
    /// Resolves the key set's costume and skin, with an empty skin meaning the costume's default.
    /// The card is reset to an unknown state before it is filled. A locked costume shows the
    /// unknown sprite and a red "???". A missing costume or skin leaves the grey "???" with no icon
    /// and no effects.
    /// </summary>
    public void UpdateCostumeInfo(string forwardKey)
    {
        //코스튬 정보 가져오기
        string costumeID = SaveManager.Current.GetString(forwardKey + "PlayerCostume", "PinkRabbit");
        CostumeEntity costume = CostumeDatabase.FindCostumeByID(costumeID);
        string costumeSkinID = SaveManager.Current.GetString(forwardKey + "PlayerCostume_CurrentSkin_" + costumeID, "");
        CostumeSkinEntity costumeSkin = CostumeDatabase.GetCostumeSkinByID(costumeSkinID);
        if (string.IsNullOrWhiteSpace(costumeSkinID))
        {
            //기본 스킨
            CostumeSkinEntity defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(costumeID);
            if (defaultSkin)
            {
                costumeSkinID = defaultSkin.skinID;
                costumeSkin = defaultSkin;
            }
        }

        //UI 표기
        costumeNameText.text = "???";
        costumeNameText.color = Color.gray;
        costumeIconImage.enabled = false;
        costumeBackgroundImage.enabled = false;
        foreach (UI_ItemIcon icon in costumeStartingItemIcons)
        {
            if (icon)
            {
                Destroy(icon.gameObject);
            }
        }
        costumeStartingItemIcons.Clear();
        costumeStartingItem.gameObject.SetActive(false);

        StringBuilder costumeEffectBuilder = new StringBuilder();
        bool isUnlocked = false;

        if (costume && costumeSkin)
        {
            isUnlocked = CostumeDatabase.IsUnlocked(costume.id);
            if (!isUnlocked)
            {
                if (costume.costumeType == ECostumeUnlockType.Dungreed)
                {
                    //DLC 해금 여부 체크
                    isUnlocked = CostumeDatabase.IsDungreedDlcOwned();
                }
            }

            if (isUnlocked)
            {
                bool isLocked = false;
                // A purchase skin without its purchase flag, or a skin of type Locked, is drawn
                // with the costume's default skin icon instead.
                if (costumeSkin.unlockType == CostumeSkinEntity.ECostumeUnlockType.Purchase)
                {
                    if (!SaveManager.Current.GetBool("SkinPurchased_" + costumeSkin.skinID, false))
                    {
                        isLocked = true;
                    }
                }
                else if (costumeSkin.unlockType == CostumeSkinEntity.ECostumeUnlockType.Locked)
                {
                    isLocked = true;
                }

                if (isLocked)
                {
                    CostumeSkinEntity defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(costume.id);
                    costumeIconImage.sprite = defaultSkin.icon;
                }
                else
                {
                    costumeIconImage.sprite = costumeSkin.icon;
                }
            }
            else
            {
                costumeIconImage.sprite = unknownCostumeSprite;
            }

            // Resizes the icon rect to the Image's preferred size, which follows the assigned
            // sprite.
            costumeIconImage.rectTransform.sizeDelta = new Vector2(costumeIconImage.preferredWidth, costumeIconImage.preferredHeight);
            costumeIconImage.enabled = true;

            // Clear counts 1, 2 and 3 select the silver, gold and platinum plate; any other count
            // hides the plate.
            int achivedClearStageCount = SaveManager.Current.GetInt("CostumeCleared_" + costume.id, 0);
            if (achivedClearStageCount == 1)
            {
                costumeBackgroundImage.enabled = true;
                costumeBackgroundImage.sprite = costumeSilverPlateSprite;
            }
            else if (achivedClearStageCount == 2)
            {
                costumeBackgroundImage.enabled = true;
                costumeBackgroundImage.sprite = costumeGoldPlateSprite;
            }
            else if (achivedClearStageCount == 3)
            {
                costumeBackgroundImage.enabled = true;
                costumeBackgroundImage.sprite = costumePlatinumPlateSprite;
            }
            else
            {
                costumeBackgroundImage.enabled = false;
            }

            if (isUnlocked)
            {
                costumeNameText.text = costume.aName.ToString();
                costumeNameText.color = Color.white;

                // Effect lines are built in this order: starting weapon, weapon-only restriction,
                // effects from the equip-effect prefab, then each stat string that StatusDatabase
                // can turn into a status. Stats it cannot parse are skipped.
                if (costume.defaultWeapon)
                {
                    costumeEffectBuilder.AppendLine("- <indent=10>" + Loc.Convert(costumeStartingWeaponTitle.ToString(), "WEAPON", "<color=yellow>" + costume.defaultWeapon.aName.ToString() + "</color>") + "</indent>");
                }

                if (costume.onlyCanUseDefaultWeapon)
                {
                    costumeEffectBuilder.AppendLine("- <indent=10><color=red>" + costumeStartingWeaponOnly.ToString() + "</color></indent>");
                }

                if (costume.networkEffectPrefab && costume.networkEffectPrefab.TryGetComponent(out CostumeEquipEffect ce))
                {
                    foreach (string description in ce.GetEffects())
                    {
                        costumeEffectBuilder.AppendLine("- <indent=10>" + KeywordDatabase.Convert(description, true, true, true) + "</indent>");
                    }
                }

                foreach (string statusData in costume.stats)
                {
                    StatusInstance status = StatusDatabase.CreateStatusEntity(statusData);
                    if (status != null)
                    {
                        costumeEffectBuilder.AppendLine("- <indent=10>" + KeywordDatabase.Convert(status.ToString(false, true, true), true, true, true) + "</indent>");
                    }
                }

                bool hasActive = false;
                // One icon per starting item; the starting-item row is shown only if at least one
                // icon was created.
                foreach (ItemEntity item in costume.startingItems)
                {
                    UI_ItemIcon icon = Instantiate(costumeStartingItemIcon, costumeStartingItemContentsZone);
                    icon.SetItem(new ItemMetadata(-1, item.id, 1), null);
                    costumeStartingItemIcons.Add(icon);
                    hasActive = true;
                }

                costumeStartingItem.gameObject.SetActive(hasActive);

                //하드 모드 관련 UI 처리
                int heardModeHighestPoint = SaveManager.Current.GetInt("HardModeClearedHighestPoint_Costume_" + costume.id, 0);
                if (heardModeHighestPoint > 0)
                {
                    costumeHardModeStabText.text = heardModeHighestPoint.ToString();
                    costumeHardModeStab.SetActive(true);
                }
                else
                {
                    costumeHardModeStab.SetActive(false);
                }
            }
            else
            {
                costumeNameText.text = "???";
                costumeNameText.color = Color.red;
            }
        }
        else
        {
            //default
            costumeStartingItem.gameObject.SetActive(false);
            costumeHardModeStab.SetActive(false);
        }

        costumeEffectText.text = costumeEffectBuilder.ToString().TrimEnd();

        //효과 텍스트 출력 후 다시 스크롤 뷰 보이기
        if (costumeScrollRect != null)
        {
            costumeScrollRect.StartAutoScroll(true);
        }
    }

    public void OpenCostumePanel()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        UI_CostumePanel costumePanel = UIManager.Instance.GetElement<UI_CostumePanel>();
        if (costumePanel)
        {
            costumePanel.Open();
            costumePanel.ignoreSave = true;
            // When the costume panel closes, both capacity caches are refreshed from the player
            // before the costume keys are copied into the slot. The pocket and fruit areas, which
            // are checked against those caches, are then redrawn with showError.
            costumePanel.onClosed += () =>
            {
                bool isValidSelect = currentViewSlotIndex >= 0;
                //가장 마지막에 선택한 슬롯 인덱스
                string forwardKey = isValidSelect ? string.Format("Preset_{0}_", currentViewSlotIndex) : "";

                if (isValidSelect)
                {
                    RefreshUICachedDimensionPocketStorage(forwardKey);
                    RefreshUICachedFruitSkewerAdditionalCount(forwardKey);
                    CopyCostumeData("", forwardKey);
                }

                UpdateCostumeInfo(forwardKey);
                UpdateDimensionPocketInfo(forwardKey, true);
                UpdateFruitSkewerInfo(forwardKey, true);
            };
        }
    }


    [Header("Ability")]
    public UI_PresetPassiveIcon passiveIconPrefab = null;
    public RectTransform passiveIconContentsZone = null;
    public GameObject passiveEmptyMessage = null;
    public UI_BratavexButton passiveEditButton = null;
    public TextMeshProUGUI passivePointText = null;

    /// <summary>
    /// Icons from the last UpdatePassivesInfo, destroyed at the start of the next call.
    /// </summary>
    private List<UI_PresetPassiveIcon> passiveIconList = new List<UI_PresetPassiveIcon>();

    /// <summary>
    /// Builds one icon per passive with positive points in the key set, marks locked ones, and
    /// marks those exceeding the points left. Every shown passive, locked or not, uses points in
    /// PassiveDatabase order, and the remainder is floored at 0. Example: max 10 with passives of 6
    /// and 7 points: the second gets SetLimit(4), and the total reads "13/10" in red.
    /// </summary>
    public void UpdatePassivesInfo(string forwardKey)
    {
        //초기화
        foreach (UI_PresetPassiveIcon icon in passiveIconList)
        {
            Destroy(icon.gameObject);
        }
        passiveIconList.Clear();

        //패시브 생성
        IEnumerable<PassiveEntity> allPassives = PassiveDatabase.GetAll();
        List<PlayerAvatar.PassiveStatSaveData> passiveData = new List<PlayerAvatar.PassiveStatSaveData>();
        foreach (PassiveEntity passive in allPassives)
        {
            int point = SaveManager.Current.GetInt(forwardKey + "PassivePoint_" + passive.id.ToString(), 0);
            if (point > 0)
            {
                passiveData.Add(new PlayerAvatar.PassiveStatSaveData()
                {
                    id = passive.id,
                    point = point
                });
            }
        }

        //현보유 가용 포인트
        int remainPoint = playerAvatar.maxPassivePoint;

        foreach (PlayerAvatar.PassiveStatSaveData saveStatData in passiveData)
        {
            PassiveEntity passive = PassiveDatabase.Find(saveStatData.id);
            if (passive != null)
            {
                bool isUnlocked = true;
                if (!passive.isDefault)
                {
                    // A non-default passive counts as unlocked in test mode or when its
                    // "Passive_n_Unlocked" switch is set.
                    isUnlocked = (ScreenFader.Instance && ScreenFader.Instance.IsTestMode) || SwitchManager.GetDestinySwitch(string.Format("Passive_{0}_Unlocked", passive.id));
                }

                UI_PresetPassiveIcon passiveIcon = Instantiate(passiveIconPrefab, passiveIconContentsZone);
                passiveIcon.Initialize(passive, saveStatData.point);

                if (!isUnlocked)
                {
                    passiveIcon.SetLocked();
                }
                else if (saveStatData.point > remainPoint)
                {
                    passiveIcon.SetLimit(remainPoint);
                }

                passiveIconList.Add(passiveIcon);

                remainPoint -= saveStatData.point;
                if (remainPoint < 0)
                {
                    remainPoint = 0;
                }
            }
        }

        if (passiveIconList.Count == 0)
        {
            passiveEmptyMessage.SetActive(true);
        }
        else
        {
            // The icons below are then reordered by lock state; OrderByDescending is stable, so
            // order within each group is kept. The new order is applied as sibling indices.
            passiveEmptyMessage.SetActive(false);

            //잠긴 패시브 우측으로 보내는 로직
            passiveIconList = passiveIconList.OrderByDescending(icon => !icon.IsUnlocked).ToList();

            //정렬된 리스트 다시 반영
            for (int i = 0; i < passiveIconList.Count; i++)
            {
                passiveIconList[i].transform.SetSiblingIndex(i);
            }
        }

        //포인트 총합/보유 포인트 텍스트 출력
        int sumPoint = passiveData.Sum(p => p.point);
        int maxPoint = playerAvatar.maxPassivePoint;
        if (sumPoint > maxPoint)
        {
            passivePointText.text = string.Format("<color=red>{0}</color>/{1}", sumPoint, maxPoint);
        }
        else
        {
            passivePointText.text = string.Format("{0}/{1}", sumPoint, maxPoint);
        }
    }

    public void OpenPassivePanel()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        UI_PassivePanel passivePanel = UIManager.Instance.GetElement<UI_PassivePanel>();
        if (passivePanel)
        {
            passivePanel.Open();
            passivePanel.ignoreSave = true;
            // When the passive panel closes, only the pocket capacity cache is refreshed before
            // passive points are copied into the slot. The pocket area is redrawn with showError
            // together with the passive list.
            passivePanel.onClosed += () =>
            {
                //가장 마지막에 선택한 슬롯 인덱스
                bool isValidSelect = currentViewSlotIndex >= 0;
                string forwardKey = isValidSelect ? string.Format("Preset_{0}_", currentViewSlotIndex) : "";

                if (isValidSelect)
                {
                    RefreshUICachedDimensionPocketStorage(forwardKey);
                    CopyPassivesData("", forwardKey);
                }

                UpdatePassivesInfo(forwardKey);
                UpdateDimensionPocketInfo(forwardKey, true);
            };
        }
    }


    [Header("Dimension Pocket")]
    public UI_DimensionVaultItemIcon dimensionPocketIconPrefab = null;
    public RectTransform dimensionPocketContentsZone = null;
    public UI_BratavexButton dimensionPocketEmptyIcon = null;
    public LayoutElement capacityImage = null;
    public LayoutElement maxCapacityImage = null;
    public Image currentCapacityImagePrefabs = null;

    /// <summary>
    /// Pocket icons from the last UpdateDimensionPocketInfo, destroyed at the start of the next
    /// call.
    /// </summary>
    private List<UI_DimensionVaultItemIcon> dimensionPocketIcons = new List<UI_DimensionVaultItemIcon>();

    /// <summary>
    /// Half the border is the first segment's x offset, and the full border is added once to each
    /// frame width. The x of each icon size is the width per capacity unit.
    /// </summary>
    public float borderSize = 4;
    public Vector2 capacityIconSize = new Vector2(22, 9);
    public Vector2 currentCapacityIconSize = new Vector2(22, 9);
    /// <summary>
    /// Capacity bar segments drawn by the last update, one per icon that got a segment.
    /// </summary>
    private List<Image> currentCapacityImages = new List<Image>();

    /// <summary>
    /// Draws the key set's pocket entries as icons and a capacity bar sized against the slot's
    /// cached capacity. Locked charms show as unknown without a tooltip. showError decides whether
    /// entries beyond capacity are tinted red or hidden.
    /// </summary>
    public void UpdateDimensionPocketInfo(string forwardKey, bool showError)
    {
        //초기화
        foreach (UI_DimensionVaultItemIcon pocket in dimensionPocketIcons)
        {
            if (pocket)
            {
                Destroy(pocket.gameObject);
            }
        }
        dimensionPocketIcons.Clear();
        foreach (Image image in currentCapacityImages)
        {
            Destroy(image.gameObject);
        }
        currentCapacityImages.Clear();

        bool isRandomWeapon = false;

        // Uses the player's applied default weapon, not the key set's weapon, to decide whether
        // weapon-related charms are dimmed.
        if (playerLocalDataStorage.defaultWeapon == randomWeaponEntity.id)
        {
            isRandomWeapon = true;
        }

        //필드에 저장된 차원 보관함 데이터 가져오기
        List<ItemMetadata> dimensionPockets = new List<ItemMetadata>();
        int dimensionPocketCount = SaveManager.Current.GetInt(forwardKey + "DimensionPocketCount", 0);
        for (int i = 0; i < dimensionPocketCount; i++)
        {
            int idx = SaveManager.Current.GetInt(forwardKey + string.Format("DimensionPocket{0}_InstanceID", i), -1);
            int pocketEntityID = SaveManager.Current.GetInt(forwardKey + string.Format("DimensionPocket{0}_EntityID", i), -1);
            int quantity = SaveManager.Current.GetInt(forwardKey + string.Format("DimensionPocket{0}_Quantity", i), 1);
            if (pocketEntityID >= 0)
            {
                dimensionPockets.Add(new ItemMetadata(idx, pocketEntityID, (sbyte)quantity));
            }
        }

        //저장된 차원 보관함 정보 표기
        foreach (ItemMetadata metadata in dimensionPockets)
        {
            ItemEntity entity = ItemDatabase.FindItemById(metadata.entityID);
            if (entity == null)
            {
                continue;
            }

            UI_DimensionVaultItemIcon pocket = Instantiate(this.dimensionPocketIconPrefab, this.dimensionPocketContentsZone);
            pocket.SetCost(entity.rarity);
            pocket.itemIcon.SetItem(new ItemMetadata(metadata.instanceID, metadata.entityID, metadata.quantity), null);

            if (!playerSpawner.unlockedCharms.Contains(metadata.entityID))
            {
                pocket.itemIcon.SetItemToUnkown(unknownItemSprite);
                pocket.itemIcon.showTooltip = false;
            }
            else
            {
                if (isRandomWeapon)
                {
                    if (entity.resourcePrefab.TryGetComponent(out Charm_Basic charm) && charm.isWeaponRelatedCharm)
                    {
                        pocket.SetActiveMaterial(false);
                    }
                }
            }
            this.dimensionPocketIcons.Add(pocket);
            pocket.itemIcon.SetFavorite(UI_DimensionPocketPanel.IsItemFavorite(metadata.entityID));
            pocket.selectionFrame.gameObject.SetActive(true);

            //차원 보관함 아이콘 클릭 시 차원 보관함 슬롯 정보창 오픈
            pocket.bratavexButton.onClick.AddListener(OpenDimensionPocketPanel);
        }

        int uiCachedDimensionPocketStorage = SaveManager.Current.GetInt(forwardKey + "UICachedDimensionPocketStorage", -1);

        //정렬
        HashSet<int> unlockedCharmSet = playerSpawner.unlockedCharms != null ? new HashSet<int>(playerSpawner.unlockedCharms) : new HashSet<int>();
        // Unlocked charms are moved ahead of locked ones, keeping their relative order.
        this.dimensionPocketIcons = this.dimensionPocketIcons.OrderByDescending(icon => unlockedCharmSet.Contains(icon.itemIcon.Item.entityID)).ToList();

        //차원 보관함 용량 갱신 처리
        int freeCapacity = (uiCachedDimensionPocketStorage == -1) ? 999 : uiCachedDimensionPocketStorage;

        // Walks the unlocked block with a capacity budget, which is 999 when no cache exists. An
        // icon that does not fit is moved to the last unlocked position instead of using the
        // budget. Example: budget 3 with capacities 2, 2, 1: the first fits and leaves 1, and the
        // second is moved behind the third.
        int unlockedDimensionPocketCount = dimensionPocketIcons.Count(icon => unlockedCharmSet.Contains(icon.itemIcon.Item.entityID));
        for (int i = 0; i < unlockedDimensionPocketCount; i++)
        {
            UI_DimensionVaultItemIcon icon = dimensionPocketIcons[i];
            ItemEntity entity = ItemDatabase.FindItemById(icon.itemIcon.Item.entityID);
            if (entity == null)
            {
                continue;
            }

            int capacity = UI_DimensionPocketPanel.GetCapacity(entity.rarity);
            if (capacity > freeCapacity)
            {
                dimensionPocketIcons.RemoveAt(i);
                dimensionPocketIcons.Insert(unlockedDimensionPocketCount - 1, icon);
            }
            else
            {
                freeCapacity -= capacity;
            }
        }

        //정렬된 리스트 다시 반영
        for (int i = 0; i < dimensionPocketIcons.Count; i++)
        {
            dimensionPocketIcons[i].transform.SetSiblingIndex(i);
        }

        //capacityImage 갱신
        int currentDimensionPocketCapacity = 0;
        // Each icon that stays gets a bar segment as wide as its capacity times the current icon
        // width, colored by rarity and placed right after the previous segment. An icon that
        // pushes the total past a cached capacity is tinted red when showError is set and the
        // charm is unlocked. Otherwise its item icon is hidden and it gets no segment. Example:
        // cache 5 with capacities 2, 2, 2: the third exceeds 5, and with showError the total
        // becomes 6.
        float imageStartPosX = borderSize * 0.5f;
        foreach (UI_DimensionVaultItemIcon pocket in dimensionPocketIcons)
        {
            ItemEntity entity = ItemDatabase.FindItemById(pocket.itemIcon.Item.entityID);
            int capacity = UI_DimensionPocketPanel.GetCapacity(entity.rarity);
            if (currentDimensionPocketCapacity + capacity > uiCachedDimensionPocketStorage
                && uiCachedDimensionPocketStorage != -1)
            {
                if (showError)
                {
                    if (playerSpawner.unlockedCharms.Contains(pocket.itemIcon.Item.entityID))
                    {
                        //실제로 해금된 아티팩트 기준으로 용량을 초과한 경우 붉게 만듦
                        pocket.itemIcon.iconImage.color = Color.red;
                    }
                }
                else
                {
                    pocket.itemIcon.gameObject.SetActive(false);
                    continue;
                }
            }

            Image currentCapacityImage = Instantiate(currentCapacityImagePrefabs, capacityImage.transform);
            currentCapacityImage.gameObject.SetActive(true);
            currentCapacityImage.rectTransform.anchoredPosition = new Vector2(imageStartPosX, 0);
            currentCapacityImage.rectTransform.sizeDelta = new Vector2(UI_DimensionPocketPanel.GetCapacity(entity.rarity) * this.currentCapacityIconSize.x, this.currentCapacityIconSize.y);
            currentCapacityImage.color = ItemDatabase.GetColorViaItemRarity(entity.rarity);

            imageStartPosX += currentCapacityImage.rectTransform.sizeDelta.x;

            currentDimensionPocketCapacity += capacity;
            this.currentCapacityImages.Add(currentCapacityImage);
        }

        //최대 용량 이미지 갱신
        int finalDimensionPocketStorage = uiCachedDimensionPocketStorage == -1 ? currentDimensionPocketCapacity : uiCachedDimensionPocketStorage;
        //최소 4칸으로 표시
        if (finalDimensionPocketStorage < 4)
        {
            finalDimensionPocketStorage = 4;
        }

        // The frame shows the cached capacity, or the used total when there is no cache, but at
        // least 4 units; the outer frame widens when usage exceeds it. Example: cache 5 and usage
        // 6 with a 22-unit width and border 4 give 5×22+4 = 114 and 6×22+4 = 136.
        capacityImage.preferredWidth = finalDimensionPocketStorage * this.capacityIconSize.x + borderSize;
        if (currentDimensionPocketCapacity > finalDimensionPocketStorage)
        {
            maxCapacityImage.preferredWidth = currentDimensionPocketCapacity * this.capacityIconSize.x + borderSize;
        }
        else
        {
            maxCapacityImage.preferredWidth = (finalDimensionPocketStorage) * this.capacityIconSize.x + borderSize;
        }

        // The empty-pocket button, which opens the pocket editor, is shown only when no icon was
        // created.
        if (dimensionPocketIcons.Count == 0)
        {
            dimensionPocketEmptyIcon.gameObject.SetActive(true);
        }
        else
        {
            dimensionPocketEmptyIcon.gameObject.SetActive(false);
        }
    }

    public void OpenDimensionPocketPanel()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        if (playerAvatar == null || playerLocalDataStorage == null)
        {
            return;
        }

        // The editor receives the applied pocket from the unprefixed keys, the player's pocket
        // capacity, and every unlocked charm that fits that capacity and is neither excluded from
        // rewards nor dual. Its confirm callback writes the chosen items to the player's local
        // storage. On close, the applied entries are copied into the shown slot and redrawn
        // without error marks.
        UI_DimensionPocketPanel DimensionPocketPanel = UIManager.Instance.GetElement<UI_DimensionPocketPanel>();
        if (DimensionPocketPanel)
        {
            //필드에 저장된 차원 보관함 데이터 가져오기
            int dimensionPocketCount = SaveManager.Current.GetInt("DimensionPocketCount", 0);
            List<ItemMetadata> dimensionPockets = new List<ItemMetadata>();
            for (int i = 0; i < dimensionPocketCount; i++)
            {
                int idx = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_InstanceID", i), -1);
                int pocketEntityID = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_EntityID", i), -1);
                int quantity = SaveManager.Current.GetInt(string.Format("DimensionPocket{0}_Quantity", i), 1);
                if (pocketEntityID >= 0)
                {
                    dimensionPockets.Add(new ItemMetadata(idx, pocketEntityID, (sbyte)quantity));
                }
            }

            List<ItemMetadata> allArtifacts = new List<ItemMetadata>();
            foreach (int unlockedId in this.playerSpawner.unlockedCharms)
            {
                ItemEntity entity = ItemDatabase.FindItemById(unlockedId);
                if (UI_DimensionPocketPanel.GetCapacity(entity.rarity) > playerAvatar.Inventory.dimensionPocket || entity.cannotBeReward || entity.isDual)
                {
                    continue;
                }

                allArtifacts.Add(new ItemMetadata(-1, unlockedId, 1));
            }

            DimensionPocketPanel.Open(playerAvatar, playerAvatar.Inventory.dimensionPocket, dimensionPockets, allArtifacts, (PlayerAvatar p, List<ItemMetadata> items) =>
            {
                p.localDataStorage.SetDimensionPocket(items);
            });
            DimensionPocketPanel.onClosed += () =>
            {
                bool isValidSelect = currentViewSlotIndex >= 0;
                //가장 마지막에 선택한 슬롯 인덱스
                string forwardKey = isValidSelect ? string.Format("Preset_{0}_", currentViewSlotIndex) : "";

                if (isValidSelect)
                {
                    CopyDimensionPocketData("", forwardKey);
                }

                UpdateDimensionPocketInfo(forwardKey, false);
            };
        }
    }


    [Header("Fruit Skewer")]
    public Transform fruitSkewerEffectInfoContainer = null;
    public Transform fruitSkewerEffectInfoErrorContainer = null;
    public Transform fruitSkewerEffectInfoErrorInnerContainer = null;
    public UI_FruitSkewerEffectInfo fruitSkewerEffectInfoPrefab = null;
    public GameObject fruitSkewerAdaptiveItemDropBonusEnabledObj = null;
    public GameObject fruitSkewerEmptyMessage = null;
    public UI_BratavexButton fruitSkewerEditButton = null;
    public TextMeshProUGUI fruitSelectCountText = null;

    /// <summary>
    /// Effect rows keyed by category, or by category plus "_ERROR" for rows in the error container.
    /// </summary>
    private Dictionary<string, UI_FruitSkewerEffectInfo> effectInfoList = new Dictionary<string, UI_FruitSkewerEffectInfo>();
    /// <summary>
    /// Fruits read from the key set by the last UpdateFruitSkewerInfo, in saved order.
    /// </summary>
    private List<UI_FruitSkewerPanel.FruitData> fruitDataList = new List<UI_FruitSkewerPanel.FruitData>();
    private Dictionary<string, int> categoryPlusSelectedCount = new Dictionary<string, int>();
    private Dictionary<string, int> categoryMinusSelectedCount = new Dictionary<string, int>();

    /// <summary>
    /// Reads the key set's fruits, skipping unknown categories, and fills slots up to
    /// fruitSkewerDefaultCount plus the cached extra count. Fruits that fit add to per-category
    /// totals shown in the main container. The rest go to the error container only when showError
    /// is set and are left out otherwise. Without a cache (-1), every fruit fits and the shown
    /// maximum equals the slots used.
    /// </summary>
    public void UpdateFruitSkewerInfo(string forwardKey, bool showError)
    {
        foreach (UI_FruitSkewerEffectInfo info in effectInfoList.Values)
        {
            Destroy(info.gameObject);
        }
        effectInfoList.Clear();
        fruitDataList.Clear();
        categoryPlusSelectedCount.Clear();
        categoryMinusSelectedCount.Clear();

        //시너지 계산을 위한 카테고리별 수치 벨류 값
        Dictionary<string, int> categoryPlusItemCount = new Dictionary<string, int>();
        Dictionary<string, int> categoryMinusItemCount = new Dictionary<string, int>();

        // Read with a default of 1, so a key set without this key counts the bonus as taking a
        // slot.
        int adaptiveItemDropBonus = SaveManager.Current.GetInt(forwardKey + "FruitSkewer_AdaptiveItemDropBonus", 1);

        //저장된 과일 꼬치 스킬 정보 가져오기
        int count = SaveManager.Current.GetInt(forwardKey + "FruitSkewer_FruitCount", 0);
        for (int i = 0; i < count; i++)
        {
            string category = SaveManager.Current.GetString(forwardKey + string.Format("FruitSkewer_Fruit{0}_Category", i), "");
            int value = SaveManager.Current.GetInt(forwardKey + string.Format("FruitSkewer_Fruit{0}_Value", i), 0);

            //데이터 셋 구성
            if (ItemDatabase.FindItemCategory(category) == null)
            {
                continue;
            }

            RegisterFruitData(category, value);
        }

        int constdefaultFruitSkewerCount = KeywordDatabase.GetConstValue("fruitSkewerDefaultCount", true);

        //코스튬 기본 칸 + 과일 선택 추가
        int uiCachedFruitSkewerAdditionalCount = SaveManager.Current.GetInt(forwardKey + "UICachedFruitSkewerAdditionalCount", -1);
        // Example: if fruitSkewerDefaultCount were 3 and the cache 1, capacity is 4. A drop bonus
        // of 1 takes one slot, so three fruits fit. With showError, a fourth and fifth fruit raise
        // the count to 6, shown as a red "6/4"; without showError the text is "4/4".
        int fruitSkewerCapacity = constdefaultFruitSkewerCount + uiCachedFruitSkewerAdditionalCount;

        int currentSelectedSlot = 0;
        if (adaptiveItemDropBonus >= 1)
        {
            //비교를 시작할 때 슬롯을 한 칸 차지하는것으로 가정함(drop bonus를 곱해야하기 때문)
            currentSelectedSlot++;
        }

        foreach (UI_FruitSkewerPanel.FruitData data in fruitDataList)
        {
            if (currentSelectedSlot < fruitSkewerCapacity || uiCachedFruitSkewerAdditionalCount == -1)
            {
                if (!categoryPlusItemCount.ContainsKey(data.category))
                {
                    categoryPlusItemCount.Add(data.category, 0);
                    UI_FruitSkewerEffectInfo effectInfoUI = Instantiate(fruitSkewerEffectInfoPrefab, fruitSkewerEffectInfoContainer);
                    effectInfoUI.SetCategoryIcon(data.category);
                    effectInfoList.Add(data.category, effectInfoUI);
                }

                categoryPlusItemCount[data.category] += data.value;
                currentSelectedSlot++;
            }
            else if (showError)
            {
                if (!categoryMinusItemCount.ContainsKey(data.category))
                {
                    categoryMinusItemCount.Add(data.category, 0);
                    UI_FruitSkewerEffectInfo effectInfoUI = Instantiate(fruitSkewerEffectInfoPrefab, fruitSkewerEffectInfoErrorInnerContainer);
                    effectInfoUI.SetCategoryIcon(data.category);
                    effectInfoList.Add(data.category + "_ERROR", effectInfoUI);
                }

                categoryMinusItemCount[data.category] += data.value;
                currentSelectedSlot++;
            }
        }

        // The error container is shown only when some fruit overflowed while showError was set.
        fruitSkewerEffectInfoErrorContainer.gameObject.SetActive(categoryMinusItemCount.Count > 0);

        int resultMaxCount = uiCachedFruitSkewerAdditionalCount == -1 ? currentSelectedSlot : fruitSkewerCapacity;

        if (currentSelectedSlot > resultMaxCount)
        {
            fruitSelectCountText.text = string.Format("<color=red>{0}</color>/{1}", currentSelectedSlot, resultMaxCount);
        }
        else
        {
            fruitSelectCountText.text = string.Format("{0}/{1}", currentSelectedSlot, resultMaxCount);
        }

        // Each row's percent is adaptiveItemDropUnitPercent times the summed value times
        // fruitSkewerPlusValue for a positive sum, or fruitSkewerMinusValue for a negative one. A
        // product of -100 or less shows BANNED, and a zero sum shows "-%". Error rows find their
        // total by stripping "_ERROR" from the key.
        foreach (KeyValuePair<string, UI_FruitSkewerEffectInfo> effectEntry in effectInfoList)
        {
            bool isError = true;
            //비정상 시너지 체크
            int finalValue = 0;
            if (categoryPlusItemCount.ContainsKey(effectEntry.Key))
            {
                isError = false;
                finalValue = categoryPlusItemCount[effectEntry.Key];
            }
            else if (effectEntry.Key.EndsWith("_ERROR") && categoryMinusItemCount.ContainsKey(effectEntry.Key.Replace("_ERROR", "")))
            {
                isError = false;
                finalValue = categoryMinusItemCount[effectEntry.Key.Replace("_ERROR", "")];
            }

            if (isError)
            {
                effectEntry.Value.SetEffectText("ERROR!!");
            }
            else
            {
                if (finalValue != 0)
                {
                    bool isPlus = finalValue >= 0;
                    string colorTag = isPlus ? "green" : "red";

                    int calculateFinalValue = KeywordDatabase.GetConstValue("adaptiveItemDropUnitPercent", true) * finalValue * (isPlus ? KeywordDatabase.GetConstValue("fruitSkewerPlusValue", true) : KeywordDatabase.GetConstValue("fruitSkewerMinusValue", true));

                    if (calculateFinalValue <= -100)
                    {
                        effectEntry.Value.SetEffectText("<color=" + colorTag + ">BANNED</color>");
                    }
                    else
                    {
                        effectEntry.Value.SetEffectText(string.Format("<color={0}>{1}%</color>", colorTag, calculateFinalValue));
                    }
                }
                else
                {
                    effectEntry.Value.SetEffectText("-%");
                }
            }
        }

        //표시할 효과가 없는 경우 메시지 표시
        if (effectInfoList.Count == 0 && adaptiveItemDropBonus == 0)
        {
            fruitSkewerEmptyMessage.SetActive(true);
        }
        else
        {
            fruitSkewerEmptyMessage.SetActive(false);
        }

        // The empty message needs both no rows and a drop bonus of 0; a bonus of 1 or more shows
        // its own indicator instead.
        if (adaptiveItemDropBonus >= 1)
        {
            fruitSkewerAdaptiveItemDropBonusEnabledObj.SetActive(true);
        }
        else
        {
            fruitSkewerAdaptiveItemDropBonusEnabledObj.SetActive(false);
        }
    }

    /// <summary>
    /// Appends a fruit to fruitDataList and counts it as a plus or minus selection for its
    /// category; a value of zero counts as plus.
    /// </summary>
    public void RegisterFruitData(string category, int value)
    {
        bool isPlus = value >= 0;

        UI_FruitSkewerPanel.FruitData data = new UI_FruitSkewerPanel.FruitData()
        {
            category = category,
            value = value
        };
        fruitDataList.Add(data);

        if (!categoryPlusSelectedCount.ContainsKey(category))
        {
            categoryPlusSelectedCount.Add(category, 0);
        }
        if (!categoryMinusSelectedCount.ContainsKey(category))
        {
            categoryMinusSelectedCount.Add(category, 0);
        }

        if (isPlus)
        {
            categoryPlusSelectedCount[category]++;
        }
        else
        {
            categoryMinusSelectedCount[category]++;
        }
    }

    public void OpenFruitSkewerPanel()
    {
        if (isInDungeon)
        {
            return;
        }

        if (!isEditingCurrentPreset)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(pleaseEditModeOnMessage.ToString());
            ShowEditModeGuide();
            return;
        }

        if (clickButtonSoundEvent)
        {
            clickButtonSoundEvent.Play();
        }

        UI_FruitSkewerPanel fruitSkewerPanel = UIManager.Instance.GetElement<UI_FruitSkewerPanel>();
        if (fruitSkewerPanel)
        {
            fruitSkewerPanel.Open();
            fruitSkewerPanel.ignoreSave = true;
            // When the fruit panel closes, the applied fruit keys are copied into the shown slot
            // and redrawn without error rows. The fruit capacity cache is not refreshed here.
            fruitSkewerPanel.onClosed += () =>
            {
                bool isValidSelect = currentViewSlotIndex >= 0;
                //가장 마지막에 선택한 슬롯 인덱스
                string forwardKey = isValidSelect ? string.Format("Preset_{0}_", currentViewSlotIndex) : "";

                if (isValidSelect)
                {
                    CopyFruitSkewerData("", forwardKey);
                }

                UpdateFruitSkewerInfo(forwardKey, false);
            };
        }
    }

    /// <summary>
    /// Per-slot widget references gathered in Awake from the slot button's first three children.
    /// </summary>
    private class PresetSlotButton
    {
        public GameObject selectedImage = null;
        public GameObject lockedImage = null;
        public UI_BratavexButton button = null;
        public TextMeshProUGUI nameText = null;
    }
}
