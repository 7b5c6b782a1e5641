/*
 * Runs the two-slot stone tablet mixing screen. AddItemToMix puts tablets from the inventory panel
 * into the two slot icons, a left click on a slot takes its tablet out, and a right click or the
 * rotate key turns it. Each change calls RefreshSlotElements, which rebuilds a 9x9 preview of the
 * combined effects and a localized criteria list. MixTablet checks money and rotatability and may
 * ask for confirmation; MixTabletProc then asks the player's inventory to validate and carry out
 * the mix. Inventory messages, subscribed to in Connect, show failure texts and charge the fee on
 * success.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_TabletMixPanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Inspector pair that maps a raw key from a parsed tablet query to the localized text shown in
    /// the criteria list; Awake copies these into dictionaries.
    /// </summary>
    [System.Serializable]
    public class ReadableCriteriaMatch
    {
        public string key = "";
        public LocalizedString localized = new LocalizedString();
    }

    /// <summary>
    /// Save key for the tutorial flag. The stored bool is true while the tutorial still has to be
    /// shown. A missing key reads as true, so the first open shows it, and OpenTabletMixTutorial
    /// then writes false.
    /// </summary>
    private const string TABLET_MIX_TUTORIAL_DONE = "TabletMixTutorial";

    [Header("Default Tablet Name")]
    public TextMeshProUGUI defaultTabletNameText;
    /// <summary>
    /// Pool of names for the mixed tablet; RefreshSlotElements picks one at random whenever the
    /// name text is blank, and RenameTablet offers it as a random generator.
    /// </summary>
    public LocalizedString[] defaultTabletNameString = new LocalizedString[] {
        new LocalizedString("UI_TabletMixPanel_DefaultTabletName_1"),
        new LocalizedString("UI_TabletMixPanel_DefaultTabletName_2"),
        new LocalizedString("UI_TabletMixPanel_DefaultTabletName_3")
    };
    public LocalizedString renameTabletString = new LocalizedString("UI_TabletMixPanel_RenameTablet");

    [Header("Fail Message")]
    public LocalizedString notTabletString = new LocalizedString("UI_SystemMessage_TabletMixFailed_NotTablet");
    public LocalizedString differentConditionQueryString = new LocalizedString("UI_SystemMessage_TabletMixFailed_DifferentConditionQuery");
    public LocalizedString mixProcRestrictToRotateString = new LocalizedString("UI_TabletMixPanel_MixProcRestrictToRotate");


    [Header("Criteria Text")]
    public GameObject criteriaTextWrapper;
    public TextMeshProUGUI positionCriteriaText;
    public LocalizedString criteriaHeaderString = new LocalizedString("UI_StoneTabletTooltip_Criteria");

    /// <summary>
    /// Keys are compared with the trimmed criteria strings from StoneTablet.ParseQuery; a criteria
    /// with no entry is printed as its raw key.
    /// </summary>
    public ReadableCriteriaMatch[] criteriaLocalizations = new ReadableCriteriaMatch[] { };
    /// <summary>
    /// Keys are compared with trimmed area names from the parsed query; unmatched areas are printed
    /// raw.
    /// </summary>
    public ReadableCriteriaMatch[] areaLocalizations = new ReadableCriteriaMatch[] { };

    private Dictionary<string, LocalizedString> areaLocalizationDictionary = new Dictionary<string, LocalizedString>();
    private Dictionary<string, LocalizedString> criteriaLocalizationDictionary = new Dictionary<string, LocalizedString>();


    [Header("Slot Elements")]
    public RectTransform slotElementZone;
    public UI_StoneTabletTooltipSlotElement slotElementPrefab;
    public GridLayoutGroup slotElementGrid;



    /// <summary>
    /// Preview cells keyed by grid position, at most one per position; RefreshSlotElements and
    /// OnClosed destroy them all and clear the map.
    /// </summary>
    private Dictionary<ItemPosition, UI_StoneTabletTooltipSlotElement> slotElements = new Dictionary<ItemPosition, UI_StoneTabletTooltipSlotElement>();


    [Header("To Mix")]
    public Button mixButton;
    public UI_ItemIcon itemIcon1;
    public UI_ItemIcon itemIcon2;

    public GameObject restrictToRotateGuideObject;

    public EventReference addItemSoundEvent;
    public EventReference mixSuccessSoundEvent;
    public EventReference mixFailedSoundEvent;
    public EventReference rotateSoundEvent;
    public EventReference rotateFailedSoundEvent;

    /// <summary>
    /// The mixing table this panel was opened for, or null. It supplies mixCost and the LocalUsed
    /// state that RefreshMixButton reads, and it is passed on to the inventory's mix calls.
    /// </summary>
    private TabletMix connectedTabletMix;

    /// <summary>
    /// Cleared by MixTablet and set again by Update once buttomClickCooldownTimer reports done, so
    /// rapid clicks cannot start two mixes.
    /// </summary>
    private bool isButtonClickable = true;
    private Timer buttomClickCooldownTimer = new Timer(0.5f);

    protected override void Awake()
    {
        base.Awake();

        // Later entries with a duplicate key overwrite earlier ones, because the indexer assigns
        // instead of calling Add, which would throw.
        criteriaLocalizationDictionary = new Dictionary<string, LocalizedString>();
        foreach (ReadableCriteriaMatch criteriaMatch in criteriaLocalizations)
        {
            criteriaLocalizationDictionary[criteriaMatch.key] = criteriaMatch.localized;
        }

        areaLocalizationDictionary = new Dictionary<string, LocalizedString>();
        foreach (ReadableCriteriaMatch criteriaMatch in areaLocalizations)
        {
            areaLocalizationDictionary[criteriaMatch.key] = criteriaMatch.localized;
        }
    }

    private void Update()
    {
        // The cooldown only runs while clicks are blocked; MixTablet resets the timer with
        // SetTimer(0f) each time it blocks them.
        if (!isButtonClickable)
        {
            if (buttomClickCooldownTimer.Update(Time.deltaTime))
            {
                isButtonClickable = true;
            }
        }

        // Item 회전 키
        if (UIInputModule.current && UIInputModule.current.rotateItemControlAction.action.WasPressedThisFrame())
        {
            // The rotate key acts only on the slot icon that the EventSystem has selected; with
            // anything else selected the key press does nothing here.
            GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (currentSelectedGameObject == itemIcon1.gameObject)
            {
                RotateIcemIcon(itemIcon1);
            }
            else if (currentSelectedGameObject == itemIcon2.gameObject)
            {
                RotateIcemIcon(itemIcon2);
            }
        }
    }

    public LocalizedString notEnoughMoneyString = new LocalizedString("SystemMessage_NotEnoughMoney");

    /// <summary>
    /// Must run before Disconnect, which uses playerAvatar without a null check. It hooks
    /// client-side inventory messages so mix results reach OnReceivedInventoryMessage.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<UnitAvatar>();
        playerAvatar.Inventory.OnReceivedInventoryMessageClientside += OnReceivedInventoryMessage;
    }

    public void Disconnect()
    {
        playerAvatar.Inventory.OnReceivedInventoryMessageClientside -= OnReceivedInventoryMessage;
        playerAvatar = null;

        if (connectedTabletMix != null)
        {
            connectedTabletMix.OnLocalUsedChanged -= RefreshMixButton;
            connectedTabletMix = null;
        }

    }

    /// <summary>
    /// Moves the RefreshMixButton subscription from the old table to the new one before opening, so
    /// a table's use state only drives the button while it is connected. A null tabletMix gives a
    /// panel with no table: no fee, and the button is always interactable.
    /// </summary>
    public void Open(TabletMix tabletMix)
    {
        if (connectedTabletMix != null)
        {
            connectedTabletMix.OnLocalUsedChanged -= RefreshMixButton;
        }

        connectedTabletMix = tabletMix;

        if (connectedTabletMix != null)
        {
            connectedTabletMix.OnLocalUsedChanged += RefreshMixButton;
        }

        Open();
        // Called after Open() so the button reflects the newly connected table's LocalUsed state.
        RefreshMixButton();
    }

    private UnitAvatar playerAvatar;

    /// <summary>
    /// Handles both server-side inventory messages and the result that MixTabletProc passes on from
    /// CanMixTablet. Everything is ignored while the panel is closed, and failure args other than
    /// the two listed show nothing.
    /// </summary>
    private void OnReceivedInventoryMessage(string messageName, string arg)
    {
        if (IsOpened)
        {
            if (messageName == "TABLET_MIX_FAILED")
            {
                if (arg == "NOT_TABLET")
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(notTabletString.ToString(), SYSTEM_MESSAGE_DURATION, false);
                }
                else if (arg == "DIFFERENT_CONDITION_QUERY")
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(differentConditionQueryString.ToString(), SYSTEM_MESSAGE_DURATION, false);
                }
            }
            else if (messageName == "TABLET_MIX_SUCCESS")
            {
                // When the player cannot pay at this point, the not-enough-money text is shown and
                // the return also skips the success sound.
                if (playerAvatar)
                {
                    // The fee is charged here, on the success message, rather than when the button
                    // is pressed; MixTablet only checks that the player can afford it. A zero or
                    // negative mixCost charges nothing, nor does a mix with no table (the dev
                    // command's).
                    if (connectedTabletMix && connectedTabletMix.mixCost > 0)
                    {
                        if (!playerAvatar.HasMoney(connectedTabletMix.mixCost))
                        {
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyString.ToString(), SYSTEM_MESSAGE_DURATION, false);
                            return;
                        }

                        playerAvatar.SubMoney(connectedTabletMix.mixCost);
                    }
                }

                if (!mixSuccessSoundEvent.IsNull)
                {
                    RuntimeManager.PlayOneShot(mixSuccessSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));
                }
            }
        }
    }

    /// <summary>
    /// Seconds each system message from this panel stays visible.
    /// </summary>
    private const float SYSTEM_MESSAGE_DURATION = 2.75f;


    /// <summary>
    /// Every open resets the panel: the name is blanked so RefreshSlotElements picks a fresh random
    /// one, both slots are emptied, and the character panel is opened alongside in TabletMix
    /// inventory mode so its items feed AddItemToMix.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();

        defaultTabletNameText.text = "";

        UI_CharacterStatusPanel charStatusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        charStatusPanel.Open();
        ControlCombine(charStatusPanel, false);
        charStatusPanel.SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.TabletMix);

        // Slots are reset to ItemMetadata(0, -1, 0); everywhere in this class a slot counts as
        // empty when its entityID is negative.
        itemIcon1.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
        itemIcon2.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);

        RefreshSlotElements();

        if (SaveManager.Current.GetBool(TABLET_MIX_TUTORIAL_DONE, true))
        {
            // Delayed through a coroutine (see OpenTabletMixTutorial) instead of opened here
            // directly.
            StartCoroutine(OpenTabletMixTutorial());
        }

        // The fee row is hidden by default and shown only for a connected table with a positive
        // mixCost, for example 300 shows "300".
        mixCostWrapper.gameObject.SetActive(false);
        if (connectedTabletMix && connectedTabletMix.mixCost > 0)
        {
            mixCostWrapper.SetActive(true);
            mixCostText.text = connectedTabletMix.mixCost.ToString();
        }
    }


    public override void OnClosed()
    {
        base.OnClosed();

        // The table reference is dropped on close, so a later MixTablet without Open(tabletMix)
        // runs with no fee and no table.
        connectedTabletMix = null;

        itemIcon1.ClearOnClickCallback();
        itemIcon2.ClearOnClickCallback();

        foreach (var slotPair in slotElements)
        {
            if (slotPair.Value)
            {
                Destroy(slotPair.Value.gameObject);
            }
        }

        slotElements.Clear();
    }

    /// <summary>
    /// Left click empties the clicked slot: if it held a tablet, the click sound plays and the
    /// inventory highlight is cleared. Right click rotates the slot. Other buttons are ignored.
    /// </summary>
    public void OnMixListItemClicked(PointerEventData.InputButton button, UI_ItemIcon icon)
    {
        if (button == PointerEventData.InputButton.Left)
        {
            if (icon == itemIcon1)
            {
                if (itemIcon1.Item.entityID >= 0)
                {
                    RuntimeManager.PlayOneShot(addItemSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));
                    UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(itemIcon1.Item.instanceID, false);
                }


                itemIcon1.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);

                RefreshSlotElements();
            }
            else if (icon == itemIcon2)
            {
                if (itemIcon2.Item.entityID >= 0)
                {
                    RuntimeManager.PlayOneShot(addItemSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));
                    UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(itemIcon2.Item.instanceID, false);
                }


                itemIcon2.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
                RefreshSlotElements();
            }
        }
        else if (button == PointerEventData.InputButton.Right)
        {
            if (icon == itemIcon1)
            {
                RotateIcemIcon(itemIcon1);
            }
            else if (icon == itemIcon2)
            {
                RotateIcemIcon(itemIcon2);
            }
        }
    }

    // 회전 가능 돌판 여부 확인
    private void RotateIcemIcon(UI_ItemIcon icon)
    {
        bool isRotatable = false;
        ItemEntity entity = ItemDatabase.FindItemById(icon.Item.entityID);
        if (entity != null)
        {
            if (entity.type == EItemType.StoneTablet)
            {
                StoneTablet stoneTablet;
                if ((bool)entity.resourcePrefab)
                {
                    if (entity.resourcePrefab.TryGetComponent(out stoneTablet))
                    {
                        isRotatable = stoneTablet.isRotatable;
                    }
                }
            }
            if (DungeonManager.IsTabletRotatable(icon.Item.instanceID, isRotatable))
            {
                RuntimeManager.PlayOneShot(rotateSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));
            }
            else
            {
                RuntimeManager.PlayOneShot(rotateFailedSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));
            }
            icon.rotation = (icon.rotation + 1) % 4;
            icon.UpdateIcon();
        }

        // The preview is rebuilt even for an empty slot, where nothing changed.
        RefreshSlotElements();

    }

    /// <summary>
    /// Called for an inventory item chosen while the panel is in TabletMix mode, and works as a
    /// toggle. A tablet already in a slot is taken out and unhighlighted. Otherwise it goes into
    /// the first empty slot with defaultRotation and is highlighted. With both slots full nothing
    /// changes, but the add sound still plays.
    /// </summary>
    public void AddItemToMix(ItemMetadata item, int defaultRotation)
    {
        ItemEntity entity = ItemDatabase.FindItemById(item.entityID);

        // 돌판이 아닌 경우 추가 불가
        if (entity == null || entity.type != EItemType.StoneTablet)
        {
            return;
        }

        // 조건 판별석은 섞을 수 없음
        if (item.entityID == 2101)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notTabletString.ToString(), SYSTEM_MESSAGE_DURATION, false);

            RuntimeManager.PlayOneShot(rotateFailedSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));


            return;
        }

        bool isEmptyFirst = itemIcon1.Item.entityID < 0;
        bool isEmptySecond = itemIcon2.Item.entityID < 0;

        bool isInteractable = false;

        // The instanceID match is checked before emptiness, so choosing a tablet that is already
        // placed removes it instead of adding a second copy.
        if (!isEmptyFirst && itemIcon1.Item.instanceID == item.instanceID)
        // 1에는 해당 돌판이 존재하는 경우
        // 1의 돌판 인벤토리에서보낸다:
        {
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(item.instanceID, false);
            itemIcon1.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);

            isInteractable = true;
        }
        else if (!isEmptySecond && itemIcon2.Item.instanceID == item.instanceID)
        // 2에는 해당 돌판이 존재하는 경우
        // 2의 돌판 인벤토리에서보낸다:
        {
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(item.instanceID, false);
            itemIcon2.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);

            isInteractable = true;
        }
        else if (isEmptyFirst)
        // 1이 비어있는 경우
        // 1에 받아들인다:
        {
            itemIcon1.rotation = defaultRotation;
            itemIcon1.SetItem(item, OnMixListItemClicked);
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(item.instanceID, true);
            isInteractable = true;
        }
        else if (isEmptySecond)
        // 2가 비어있는 경우
        // 2에 받아들인다:
        {
            itemIcon2.rotation = defaultRotation;
            itemIcon2.SetItem(item, OnMixListItemClicked);
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(item.instanceID, true);
            isInteractable = true;
        }
        else
        // 둘 다 차있는 경우는
        // 무시한다.
        {

        }

        RuntimeManager.PlayOneShot(addItemSoundEvent, (playerAvatar ? playerAvatar.transform.position : Vector3.zero));

        RefreshSlotElements();
    }

    /// <summary>
    /// Cost is only checked here (see the fee comment in OnReceivedInventoryMessage). Nothing
    /// happens unless both slots hold an item. The cooldown starts even when the money check
    /// returns early. When exactly one of the two tablets can rotate, the player must confirm
    /// first; both or neither rotatable mixes at once.
    /// </summary>
    public void MixTablet()
    {
        if (isButtonClickable)
        {
            isButtonClickable = false;
            buttomClickCooldownTimer.SetTimer(0f);

            if (playerAvatar)
            {
                if (connectedTabletMix && connectedTabletMix.mixCost > 0)
                {
                    if (!playerAvatar.HasMoney(connectedTabletMix.mixCost))
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyString.ToString(), SYSTEM_MESSAGE_DURATION, false);
                        return;
                    }
                }

                if (itemIcon1.Item.entityID >= 0 && itemIcon2.Item.entityID >= 0)
                {
                    bool isRotatable1 = false;
                    bool isRotatable2 = false;

                    // 두 돌판 중 회전이 불가능한 돌판이 있다면, 재고
                    ItemEntity entity1 = ItemDatabase.FindItemById(itemIcon1.Item.entityID);
                    if (entity1 != null)
                    {
                        StoneTablet stoneTablet;
                        if ((bool)entity1.resourcePrefab)
                        {
                            if (entity1.resourcePrefab.TryGetComponent(out stoneTablet))
                            {
                                isRotatable1 = stoneTablet.isRotatable;
                            }
                        }
                    }

                    ItemEntity entity2 = ItemDatabase.FindItemById(itemIcon2.Item.entityID);
                    if (entity2 != null)
                    {
                        StoneTablet stoneTablet;
                        if ((bool)entity2.resourcePrefab)
                        {
                            if (entity2.resourcePrefab.TryGetComponent(out stoneTablet))
                            {
                                isRotatable2 = stoneTablet.isRotatable;
                            }
                        }
                    }

                    // The (bool) cast uses the entity's implicit bool conversion, so a missing
                    // entity counts as not rotatable and IsTabletRotatable is not called for it.
                    bool result1 = (bool)entity1 && DungeonManager.IsTabletRotatable(itemIcon1.Item.instanceID, isRotatable1);
                    bool result2 = (bool)entity2 && DungeonManager.IsTabletRotatable(itemIcon2.Item.instanceID, isRotatable2);

                    // True only when the results differ, for example true and false; two
                    // non-rotatable tablets give false and mix without asking.
                    bool expectedRestrictedToRotate = result1 != result2;

                    if (expectedRestrictedToRotate)
                    {
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(mixProcRestrictToRotateString.ToString(), () =>
                        {
                            MixTabletProc();
                        }
                        , null, false);
                    }
                    else
                    {
                        MixTabletProc();
                    }
                }
            }

        }
    }

    /// <summary>
    /// The state is checked again because the confirmation callback can run later, after the slots
    /// have changed. Both tablets are unhighlighted first. On a failed CanMixTablet both slots are
    /// emptied without mixing; on success the mix uses the current name text and rotations, and the
    /// inventory mode is set to None.
    /// </summary>
    private void MixTabletProc()
    {
        if (playerAvatar && itemIcon1.Item.entityID >= 0 && itemIcon2.Item.entityID >= 0)
        {
            int index1 = itemIcon1.Item.instanceID;
            int index2 = itemIcon2.Item.instanceID;

            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(index1, false);
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(index2, false);

            bool result = playerAvatar.Inventory.CanMixTablet(index1, itemIcon1.rotation, index2, itemIcon2.rotation, connectedTabletMix, out var messageName, out var arg);
            // Sends whatever CanMixTablet reported through the same handler as server messages, so
            // local validation failures show the same system texts.
            OnReceivedInventoryMessage(messageName, arg);

            if (!result)
            {
                itemIcon1.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
                itemIcon2.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
                RefreshSlotElements();
                return;
            }

            playerAvatar.Inventory.MixTablet(index1, itemIcon1.rotation, index2, itemIcon2.rotation, defaultTabletNameText.text, connectedTabletMix);

            itemIcon1.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
            itemIcon2.SetItem(new ItemMetadata(0, -1, 0), OnMixListItemClicked);
            RefreshSlotElements();

            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.None);
        }
    }


    /// <summary>
    /// Rebuilds all preview state from the two slots, so it must run after every slot or rotation
    /// change. The guide object is shown when both slots are filled and either tablet is not
    /// rotatable in place. Each slot's condition query feeds the criteria text, and its
    /// rotation-aware query expectation feeds the effect grid.
    /// </summary>
    private void RefreshSlotElements()
    {
        foreach (var slotPair in slotElements)
        {
            if (slotPair.Value)
            {
                Destroy(slotPair.Value.gameObject);
            }
        }

        slotElements.Clear();

        bool isRotatable1 = false;
        bool isRotatable2 = false;

        ItemEntity entity1 = ItemDatabase.FindItemById(itemIcon1.Item.entityID);
        if (entity1 != null)
        {
            StoneTablet stoneTablet;
            if ((bool)entity1.resourcePrefab)
            {
                if (entity1.resourcePrefab.TryGetComponent(out stoneTablet))
                {
                    isRotatable1 = stoneTablet.isRotatable;
                }
            }
        }

        ItemEntity entity2 = ItemDatabase.FindItemById(itemIcon2.Item.entityID);
        if (entity2 != null)
        {
            StoneTablet stoneTablet;
            if ((bool)entity2.resourcePrefab)
            {
                if (entity2.resourcePrefab.TryGetComponent(out stoneTablet))
                {
                    isRotatable2 = stoneTablet.isRotatable;
                }
            }
        }

        if (entity1 && entity2)
        {
            // 받은 돌판에 따라서, 하나만 가져와야만 유의미하게 고칠 수 있는 경우, 경고 띄우기
            bool result1 = DungeonManager.IsTabletRotatable(itemIcon1.Item.instanceID, isRotatable1);
            bool result2 = DungeonManager.IsTabletRotatable(itemIcon2.Item.instanceID, isRotatable2);
            restrictToRotateGuideObject.SetActive(!result1 || !result2);
            // Both branches fill a blank name with a random one, so a name exists once the panel
            // has refreshed, and a user-chosen name survives later refreshes.
            if (string.IsNullOrWhiteSpace(defaultTabletNameText.text))
            {
                defaultTabletNameText.text = defaultTabletNameString.GetRandom().ToString();
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(defaultTabletNameText.text))
            {
                defaultTabletNameText.text = defaultTabletNameString.GetRandom().ToString();
            }
            restrictToRotateGuideObject.SetActive(false);
        }

        StringBuilder stoneTabletQueryBuilder = new StringBuilder();

        // Queries are joined with newlines and TrimEnd strips the trailing one, so blank or
        // missing queries add nothing and two empty slots leave both strings empty.
        string left_conditionQuery = DungeonManager.Instance.GetTabletConditionQuery(itemIcon1.Item.instanceID, itemIcon1.Item.entityID);
        string right_conditionQuery = DungeonManager.Instance.GetTabletConditionQuery(itemIcon2.Item.instanceID, itemIcon2.Item.entityID);

        if (!string.IsNullOrWhiteSpace(left_conditionQuery))
        {
            stoneTabletQueryBuilder.Append(left_conditionQuery);
            stoneTabletQueryBuilder.Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(right_conditionQuery))
        {
            stoneTabletQueryBuilder.Append(right_conditionQuery);
            stoneTabletQueryBuilder.Append('\n');
        }

        StringBuilder mixedTabletQueryBuilder = new StringBuilder();

        string left_queryExpectation = DungeonManager.Instance.GetTabletQueryExpectation(itemIcon1.Item.instanceID, itemIcon1.Item.entityID, itemIcon1.rotation);
        string right_queryExpectation = DungeonManager.Instance.GetTabletQueryExpectation(itemIcon2.Item.instanceID, itemIcon2.Item.entityID, itemIcon2.rotation);

        if (!string.IsNullOrWhiteSpace(left_queryExpectation))
        {
            mixedTabletQueryBuilder.Append(left_queryExpectation);
            mixedTabletQueryBuilder.Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(right_queryExpectation))
        {
            mixedTabletQueryBuilder.Append(right_queryExpectation);
            mixedTabletQueryBuilder.Append('\n');
        }

        string mixedTabletQuery = mixedTabletQueryBuilder.ToString().TrimEnd();
        string stoneTabletQuery = stoneTabletQueryBuilder.ToString().TrimEnd();

        if (!string.IsNullOrWhiteSpace(mixedTabletQuery))
        {
            // The combined expectations are parsed on a 9x9, 81-cell grid centered at (4, 4),
            // matching the layout of the preview cells.
            List<StoneTablet.AdditionMetadata> metadataList = StoneTablet.ParseQuery(mixedTabletQuery, 9, 9, 81, new ItemPosition(4, 4), 0, out List<StoneTablet.HumanReadableAddition> _);
            List<StoneTablet.AdditionEffectData> effectDataList = new List<StoneTablet.AdditionEffectData>();
            foreach (StoneTablet.AdditionMetadata metadata in metadataList)
            {
                StoneTablet.AdditionEffectData effectData = new StoneTablet.AdditionEffectData(metadata);
                effectDataList.Add(effectData);
            }

            Dictionary<ItemPosition, int> levelByPosition = new Dictionary<ItemPosition, int>();
            Dictionary<ItemPosition, int> disableCountByPosition = new Dictionary<ItemPosition, int>();
            Dictionary<ItemPosition, int> ignoredCountByPosition = new Dictionary<ItemPosition, int>();
            Dictionary<ItemPosition, int> multiplyByPosition = new Dictionary<ItemPosition, int>();

            // First pass: totals per grid position. Levels and multipliers are summed by
            // levelParam, for example +1 and +2 on one cell give 3, while Disable and
            // IgnoreCriteria entries are only counted.
            foreach (var effectData in effectDataList)
            {
                switch (effectData.effectType)
                {
                    case StoneTablet.EffectType.IncreaseConstLevel:
                        if (levelByPosition.TryGetValue(effectData.position, out int oldLevel))
                        {
                            levelByPosition[effectData.position] += effectData.levelParam;
                        }
                        else
                        {
                            levelByPosition.Add(effectData.position, effectData.levelParam);
                        }
                        break;
                    case StoneTablet.EffectType.Disable:
                        if (disableCountByPosition.TryGetValue(effectData.position, out int oldDisableCount))
                        {
                            disableCountByPosition[effectData.position] += 1;
                        }
                        else
                        {
                            disableCountByPosition.Add(effectData.position, 1);
                        }
                        break;
                    case StoneTablet.EffectType.IgnoreCriteria:
                        if (ignoredCountByPosition.TryGetValue(effectData.position, out int oldignoredCount))
                        {
                            ignoredCountByPosition[effectData.position] += 1;
                        }
                        else
                        {
                            ignoredCountByPosition.Add(effectData.position, 1);
                        }
                        break;
                    case StoneTablet.EffectType.MultiplyConstLevel:
                        if (multiplyByPosition.TryGetValue(effectData.position, out int oldMultiplyingCount))
                        {
                            multiplyByPosition[effectData.position] += effectData.levelParam;
                        }
                        else
                        {
                            multiplyByPosition.Add(effectData.position, effectData.levelParam);
                        }
                        break;
                }
            }

            // Second pass: one cell is created per distinct position and placed 13 units per grid
            // step, so (2, 3) sits at (26, -39). Several effects on one cell each apply their
            // total, so SetLevel may run more than once with the same value.
            foreach (var effectData in effectDataList)
            {
                if (slotElements.ContainsKey(effectData.position) == false)
                {
                    UI_StoneTabletTooltipSlotElement newElement = Instantiate(slotElementPrefab, slotElementZone.transform);
                    newElement.Initialize();
                    newElement.rectTransform.anchoredPosition = new Vector2(effectData.position.x * 13f, -effectData.position.y * 13f);
                    slotElements.Add(effectData.position, newElement);
                }

                UI_StoneTabletTooltipSlotElement element = slotElements[effectData.position];
                switch (effectData.effectType)
                {
                    case StoneTablet.EffectType.IncreaseConstLevel:
                        int level = levelByPosition.GetValueOrDefault(effectData.position, 0);
                        element.SetLevel(level);
                        break;
                    case StoneTablet.EffectType.Disable:
                        int disableCount = disableCountByPosition.GetValueOrDefault(effectData.position, 0);
                        if (disableCount > 0)
                        {
                            element.DisableEffects();
                        }
                        break;
                    case StoneTablet.EffectType.IgnoreCriteria:
                        int ignoredCount = ignoredCountByPosition.GetValueOrDefault(effectData.position, 0);
                        if (ignoredCount > 0)
                        {
                            element.IgnoreCriteria();
                        }
                        break;
                    case StoneTablet.EffectType.MultiplyConstLevel:
                        int multiplyingCount = multiplyByPosition.GetValueOrDefault(effectData.position, 0);
                        element.SetMultiplyLevel(multiplyingCount);
                        break;
                }
            }
        }

        // The criteria block stays hidden unless the slots' condition queries parse into text
        // below.
        criteriaTextWrapper.gameObject.SetActive(false);

        if (!string.IsNullOrWhiteSpace(stoneTabletQuery))
        {
            StoneTablet.ParseQuery(stoneTabletQuery, 9, 9, 81, new ItemPosition(4, 4), 0, out List<StoneTablet.HumanReadableAddition> humanReadableList);

            // Groups area names by trimmed criteria key, so a criteria shared by both tablets is
            // listed once with each of its areas on its own line.
            Dictionary<string, List<string>> criteriaByArea = new();
            foreach (var pair in humanReadableList)
            {
                string criteria = pair.criteria.Trim();
                string area = pair.areaName.Trim();
                if (!criteriaByArea.ContainsKey(criteria))
                {
                    criteriaByArea[criteria] = new List<string>();
                }
                criteriaByArea[criteria].Add(area);
            }

            criteriaTextWrapper.gameObject.SetActive(true);

            positionCriteriaText.text = "";
            // The header always makes the text non-empty, so the check below puts a newline before
            // every criteria group. Each line reads "criteria area", with localized text where the
            // dictionaries have the key and the raw string where they don't.
            positionCriteriaText.text += string.Format("<sprite=\"Keyword\" name=\"LockItem\"><indent=1em>{0}", criteriaHeaderString);
            foreach (var crit in criteriaByArea)
            {
                if (!string.IsNullOrEmpty(positionCriteriaText.text))
                {
                    positionCriteriaText.text += "\n";
                }

                int lineCount = 0;
                foreach (var area in crit.Value)
                {
                    if (lineCount++ > 0)
                    {
                        positionCriteriaText.text += "\n";
                    }

                    Debug.Log("key.Key: " + crit.Key);
                    if (criteriaLocalizationDictionary.ContainsKey(crit.Key))
                    {
                        positionCriteriaText.text += string.Format("{0} ", criteriaLocalizationDictionary[crit.Key]);
                    }
                    else
                    {
                        positionCriteriaText.text += crit.Key + " ";
                    }

                    if (areaLocalizationDictionary.ContainsKey(area))
                    {
                        positionCriteriaText.text += string.Format("{0}", areaLocalizationDictionary[area]);
                    }
                    else
                    {
                        positionCriteriaText.text += area;
                    }
                }
            }
            positionCriteriaText.text += "</indent>";
        }
    }

    [Header("Tutorial")]
    public LocalizedString tutorialTitle = new LocalizedString("");

    /// <summary>
    /// Opens a text input prefilled with the current name, offering random picks from
    /// defaultTabletNameString when that array is not empty. Confirming replaces the name that
    /// MixTabletProc sends with the mix; cancelling keeps it.
    /// </summary>
    public void RenameTablet()
    {
        string prevName = defaultTabletNameText.text;

        var inputYesNoUI = UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>();
        if (defaultTabletNameString.Length > 0)
        {
            inputYesNoUI.SetRandomGenerator(() => { return defaultTabletNameString.GetRandom().ToString(); }, true);
        }
        inputYesNoUI.Open(renameTabletString.ToString(), (name) => {
            defaultTabletNameText.text = name;
        }, null, prevName, "", false, 14);
    }

    /// <summary>
    /// The button is interactable with no connected table, or while the table reports LocalUsed as
    /// false.
    /// </summary>
    public void RefreshMixButton()
    {
        if (mixButton)
        {
            mixButton.interactable = !connectedTabletMix || !connectedTabletMix.LocalUsed;
        }
    }

    /// <summary>
    /// Waits 0.4 seconds after opening before showing the tutorial pages, then stores false under
    /// the tutorial key and saves at once, so it appears only once.
    /// </summary>
    private IEnumerator OpenTabletMixTutorial()
    {
        yield return new WaitForSeconds(0.4f);
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenMultiImageYes(tutorialTitle.ToString(), tutorialImagePrefabs, tutorialTextPrefabs, null);
        SaveManager.Current.SetBool(TABLET_MIX_TUTORIAL_DONE, false);
        SaveManager.Save(saveCurrent: true);
    }

    public RectTransform[] tutorialImagePrefabs;
    public RectTransform[] tutorialTextPrefabs;

    /// <summary>
    /// mixCostWrapper is shown only when the connected table has a positive mixCost, and
    /// mixCostText then holds that amount (see OnOpened).
    /// </summary>
    [Header("Mix Cost")]
    public TextMeshProUGUI mixCostText;
    public GameObject mixCostWrapper;
}
