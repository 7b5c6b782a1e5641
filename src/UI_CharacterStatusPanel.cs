/*
 * Runs the player's inventory panel: a grid of item icons sized from the inventory's width, height
 * and storage, a potion row, a strip of sub-bag slots, a set-effect list, skill icons with
 * quick-slot number badges, and local tooltips. Connect subscribes to the inventory, custom-stat
 * and action-controller events and builds the icons, and Disconnect removes those subscriptions
 * and destroys the spawned icons, so the two must be called as a pair around any use of the panel.
 * Several callbacks only set flags or queue requests, and Update handles them each frame along
 * with the controller shortcuts for engraving, throwing and rotating. Clicks and drops go through
 * the picker elements held by UIManager and through the current EInventoryMode, which also decides
 * which icons are marked by turning on their canvas overrideSorting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class UI_CharacterStatusPanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Decides what a left click on a grid icon does in OnItemClicked and which icons
    /// SetInventoryMode marks. Identification marks Identifiable items, Enchant and MysticPot mark
    /// Charms, TabletMix marks StoneTablets, and None restores normal picking and clears the marks.
    /// </summary>
    public enum EInventoryMode
    {
        None,
        Identification,
        Enchant,
        MysticPot,

        TabletMix,
    }

    /// <summary>
    /// Cloned once per storage slot by CreateItemIcons. Each clone carries the icon together with
    /// its tablet frame, charm criteria frame, level frame, canvas and red dot, and these parts are
    /// stored in the jagged arrays below under the same [x][y] position.
    /// </summary>
    [Header("Inventory Icon Prefab")] public UI_InventoryIconMergedData itemIconPrefab;

    /// <summary>
    /// Indexed [x][y] by grid position and sized width by height, so slots past the current storage
    /// stay null and every lookup checks for null after the bounds check. CreateItemIcons rebuilds
    /// it and ClearItemIcons sets it to null, which is why the sync handlers return at once while
    /// it is null.
    /// </summary>
    private UI_NewInventoryIcon[][] cachedItemIcons = null;

    private UI_StoneTabletAppliedFrame[][] cachedStoneTabletFrames = null;
    private UI_CharmCriteriaFrame[][] cachedCharmCriteriaFrames = null;

    private UI_InventoryLevelFrame[][] cachedInventoryLevelFrames = null;

    /// <summary>
    /// The modes mark an eligible item by turning overrideSorting on for that slot's canvas and
    /// turn it off for the other slots. None resets every slot's canvas, active or not.
    /// </summary>
    private Canvas[][] cachedItemIconCanvases = null;
    /// <summary>
    /// The red dot for a slot is shown when an item is added there and hidden when the slot is
    /// selected, emptied or removed.
    /// </summary>
    private GameObject[][] cachedItemReddots = null;


    /// <summary>
    /// Layout values in UI units. CreateItemIcons uses paddingBottomLeft.x and paddingTopRight.y as
    /// the offset of the first cell, and UpdateInventorySize adds all four paddings to the cells
    /// and gaps to size the grid zone.
    /// </summary>
    [UnityEngine.Header("Grid")] public Vector2 paddingBottomLeft = new Vector2(21, 14);
    public Vector2 paddingTopRight = new Vector2(21, 23);
    public Vector2 spacing = new Vector2(2, 2);
    public Vector2 cellSize = new Vector2(38, 38);

    [UnityEngine.Header("Inventory")] public RectTransform inventoryParent;
    public RectTransform inventoryZone;
    public RectTransform inventoryScrollParent;

    /// <summary>
    /// Flat list in creation order. GetItemIcon, ActivateSelectedItem and OnItemUpdated index it
    /// with PosToIdx, so they rely on the icon for storage index i being the i-th one created, as
    /// CreateItemIcons does by placing index i at IdxToPos(i).
    /// </summary>
    [UnityEngine.Header("Cached List")] private List<UI_NewInventoryIcon> itemIcons = new();

    /// <summary>
    /// Parallel to itemIcons: each entry is the prefab clone that owns the icon at the same index.
    /// Clearing and frame loops go through this list because it reaches the frames, canvases and
    /// animators as well as the icon.
    /// </summary>
    private List<UI_InventoryIconMergedData> itemIconMergedDatas = new();
    /// <summary>
    /// Set up in the scene. Connect binds potion slot i to inventory column i at row 100. The
    /// handlers use that row value to tell potion slots (y == 100) from grid slots (0 &lt;= y &lt;
    /// 100).
    /// </summary>
    public UI_NewInventoryIcon[] potionIcons = new UI_NewInventoryIcon[0];

    [UnityEngine.Header("Inventory Potion Storage")] public RectTransform potionZone;

    [UnityEngine.Header("Inventory Sub Bag")] public RectTransform subBagZone;
    public UI_SubBagIcon subBagIconPrefab;

    /// <summary>
    /// Connect fills this list with 18 icons. subBagIconCanvases is kept at the same indices, and
    /// the highlight code checks its length before indexing it.
    /// </summary>
    private List<UI_SubBagIcon> subBagIcons = new();
    private List<Canvas> subBagIconCanvases = new();
    
    /// <summary>
    /// Covers that SetInventoryMode turns on only in MysticPot and TabletMix modes. inventoryCover
    /// is moved to the last sibling first so it draws over the grid icons.
    /// </summary>
    [UnityEngine.Header("Iventory Cover Image")]
    public RectTransform inventoryCover;
    public RectTransform potionStorageCover;
    public RectTransform subBagCover;
    
    /// <summary>
    /// Thrown items land around this point, offset by a random amount from -200 to 199 horizontally
    /// and -60 to 59 vertically, because the integer form of Random.Range excludes its upper bound.
    /// </summary>
    [UnityEngine.Header("Item Drop")] public RectTransform itemDropPositionOnController;
    public UI_ItemDropZone itemDropZone;

    public LocalizedString dropWarningMessage = new LocalizedString("");
    public LocalizedString dropDestroyWarningMessage = new LocalizedString("");
    public LocalizedString dropNumberMessage = new LocalizedString("");
    public LocalizedString dropUniqueItemMessage = new LocalizedString("");
    public LocalizedString dropConnectedUniqueItemMessage = new LocalizedString("");

    /// <summary>
    /// OnOpened uses the shop size when the reward or shop panel is open, the default size when no
    /// companion panel is open, and after ResetSize leaves the size unchanged for the mystic pot
    /// and tablet mix panels.
    /// </summary>
    public float defaultItemDropZoneSize = 500;
    public float shopItemDropZoneSize = 308;

    public RectTransform identificationScreen;
    [UnityEngine.Header("Identification")] public TextMeshProUGUI selectItemScreenText;
    public GameObject[] itemReddots = new GameObject[0];

    public Dictionary<int, Vector3> tempPositions = new();

    public LocalizedString identificationScreenMessage = new("UI_CharacterPanel_IdentificationMessage");
    public CanvasGroup identifiedCursorGroup;
    public Image identifiedCursor;
    public Image[] identifiedSubCursors = new Image[0];
    public GameObject[] identifyFxPrefabs;
    public UI_ReusableSpriteFX identifyFx;

    public CanvasGroup inventoryLevelMap;

    /// <summary>
    /// Restarted by HandleItemIdentified. Once its Update reports true, Update lowers
    /// identifiedCursorGroup.alpha by the frame time each frame, so the cursor fades from 1 to 0
    /// over about one second.
    /// </summary>
    private Timer identifiedCursorTimer = new Timer(2f);

    /// <summary>
    /// Changed only through SetInventoryMode, which returns early when the mode is the same, so
    /// repeated calls with the current mode do not re-run the highlight pass.
    /// </summary>
    private EInventoryMode inventoryMode = EInventoryMode.None;
    public EInventoryMode InventoryMode => inventoryMode;

    [UnityEngine.Header("Enchant")] public LocalizedString enchantScreenMessage = new("UI_CharacterPanel_EnchantMessage");
    public LocalizedString enchangConfirmMessage = new("ItemEnchantConfirm");
    /// <summary>
    /// -1 means no potion is involved. When set, a confirmed enchant uses up one of that potion
    /// instead of the altar in EnchantBinding. OnClosed sets it back to -1.
    /// </summary>
    public int EnchantPotionEntityID { get; set; } = -1;
    public LocalizedString cantEnchantLevelZeroString = new LocalizedString("");
    public LocalizedString cantEnchantLevelMaxString = new LocalizedString("");


    [UnityEngine.Header("Mystic Pot")] public LocalizedString mysticPotConfirmMessage = new LocalizedString("ItemMixConfirm");

    /// <summary>
    /// Altar that pays for the current enchant. The confirm callback keeps its own copy taken at
    /// click time, so clearing this field while the message box is open does not change which altar
    /// is used.
    /// </summary>
    private AltarOfEnchant enchantBinding;
    public AltarOfEnchant EnchantBinding
    {
        get => enchantBinding;
        set => enchantBinding = value;
    }

    /// <summary>
    /// The pot whose selection the MysticPot mode fills. OnItemClicked and OnSubBagItemClicked
    /// leave the mode when it is missing, and ActivateSelectedItem reads its SelectedItems to
    /// decide which charms stay marked.
    /// </summary>
    private MysticPot mysticPotBinding;
    public MysticPot MysticPotBinding
    {
        get => mysticPotBinding;
        set => mysticPotBinding = value;
    }

    /// <summary>
    /// Optional override for where tooltips attach. The getter falls back to the serialized
    /// tooltipsParent when it is null, and OnClosed clears it so the next opening starts with the
    /// default.
    /// </summary>
    private RectTransform currentTooltipsParent = null;
    public RectTransform TooltipsParent
    {
        get
        {
            if (currentTooltipsParent)
                return currentTooltipsParent;

            return tooltipsParent;
        }
        set
        {
            currentTooltipsParent = value;
        }
    }

    [UnityEngine.Header("Local Tooltips")]
    public RectTransform tooltipsParent;
    
    public RectTransform tooltipsParentReversed;
    /// <summary>
    /// Progress of the inventory slide started by SetInventoryAnchorX. Update advances it by frame
    /// time multiplied by anchorAnimationSpeed, so the fixed 0.5 length plays faster at the start.
    /// </summary>
    private Timer anchorChangeTimer = new Timer(0.5f);
    private float anchorAnimationSpeed = 1;

    [UnityEngine.Header("Sound")] 
    public StudioEventEmitter tabletStoneRotateSoundEvent;
    public StudioEventEmitter tabletStoneRotateErrorSoundEvent;
    public StudioEventEmitter itemEnchantSoundEvent;
    public StudioEventEmitter mysticPotItemSelectSoundEvent;

    [UnityEngine.Header("Anchor Change Animation")]
    private bool anchorAnimation = false;
    private float startAnchorX;
    private float targetAnchorX;

    /// <summary>
    /// When true, Update re-sorts the set-effect elements once and clears it again.
    /// </summary>
    private bool setEffectOrderChanged = false;

    [UnityEngine.Header("Engraving Input")]

    public Image engravingImagePrefab;
    public StudioEventEmitter engravingSoundEvent;
    /// <summary>
    /// Fill timer for holding the engrave key. Update restarts it on each press and shows its Ratio
    /// on the fill image, and OnItemClicked ignores clicks once Ratio is above 0.45 so a long hold
    /// is not also read as a click.
    /// </summary>
    public Timer engravingInputTimer = new Timer(1);

    private Image engravingImage;

    /// <summary>
    /// The icon whose engrave hold is in progress. While it is set, Update returns early after
    /// advancing the hold and skips the throw and rotate shortcuts and all later work in that
    /// frame.
    /// </summary>
    private UI_NewInventoryIcon engravingIcon = null;

    [UnityEngine.Header("Discarded Temp Item")]
    public RectTransform draggableItemZone;
    public UI_DraggableTempItemIcon draggableItemIconPrefab;

    /// <summary>
    /// No code in this class reads or writes this list.
    /// </summary>
    private List<UI_DraggableTempItemIcon> discardedTempItemIcons = new();

    [UnityEngine.Header("Unique Pair Highlight")]
    public RectTransform uniquePairHighlightIcon;
    public SimpleAnimator2D_UI uniquePairHighlightAnimator;


    [UnityEngine.Header("Belt")]
    public Image beltImage;

    [UnityEngine.Header("Set Effect")]
    public RectTransform setAndSkillParent;

    public RectTransform setEffectPanel;
    public RectTransform setEffectZone;

    public UI_SetEffectElement setEffectElementPrefab;

    /// <summary>
    /// Set by the set-effect and combo sync callbacks. Update rebuilds once and clears it, so
    /// several sync changes in one frame cause a single rebuild.
    /// </summary>
    private bool requestRebuildSetEffectElements = false;

    private Dictionary<string, UI_SetEffectElement> setEffectElements = new();

    [UnityEngine.Header("Skill")]
    public UI_SkillQuickSlotNumberImage[] castQuickSlotImages = new UI_SkillQuickSlotNumberImage[4];
    public UI_SkillQuickSlotNumberImage[] castQuickSlotImagesWeapon = new UI_SkillQuickSlotNumberImage[3];
    public LocalizedString weaponOverrideDisableMessage = new LocalizedString("UI_CharacterPanel_WeaponOverrideDisableMessage");


    /// <summary>
    /// True when the panel opens beside the mystic pot or tablet mix panel. While true, Update
    /// keeps the set and skill panel at its saved position even when focus is inside it.
    /// </summary>
    private bool ignoreMouseUpAction = false;

    public Toggle showWeaponToggle;
    public RectTransform skillPanel;
    public RectTransform skillIconZone;
    public UI_PlayerSkillIcon skillIconPrefab;
    public CanvasGroup skillAndComboZone;
    private List<UI_PlayerSkillIcon> skillIcons = new();
    public UI_PlayerSkillIcon[] weaponIcons = new UI_PlayerSkillIcon[3];

    /// <summary>
    /// Set in OnOpened. The saved value is the x position at open time and the target is that x
    /// moved so the set-effect panel fits on screen. Update eases toward the target while focus is
    /// inside the panel and back to the saved value otherwise.
    /// </summary>
    private float savedSetEffectAnchorX;
    private float targetSetEffectAnchorX;

    /// <summary>
    /// Filled by HandleComboEffectMessageReceived. Update takes out one category per frame, so
    /// several messages in one frame play over the following frames.
    /// </summary>
    private Queue<string> requestComboEffectChanged = new();

    /// <summary>
    /// Set by HandleCustomStatChanged on any custom-stat change. The belt image visibility is
    /// checked again only when this trigger fires.
    /// </summary>
    private Trigger beltUiTrigger = new Trigger();


    
    [UnityEngine.Header("Components")]
    private PlayerAvatar playerAvatar;
    public PlayerAvatar PlayerAvatar => playerAvatar;

    private IntegratedActionController integratedActionController;

    /// <summary>
    /// Holds the handle of the started tutorial coroutine. OnClosed stops it, and SetInventoryMode
    /// checks whether it is non-null before scheduling the tutorial again.
    /// </summary>
    private Coroutine subBagTutorialCoroutine = null;

    [UnityEngine.Header("Sub Bag Tutorial")]
    public LocalizedString subBagTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_SubBag");
    public LocalizedString trainingItemSubBagMessage = new LocalizedString("SystemMessage_CannotStoreTrainingItemInSubBag");
    public LocalizedString cannotStoreInSubBagMessage = new LocalizedString("SystemMessage_CannotStoreItemInSubBag");
    public RectTransform[] subBagTutorialImagePrefab = new RectTransform[0];
    public RectTransform[] subBagTutorialTextPrefab = new RectTransform[0];

    /// <summary>
    /// OnOpenUI fires at the end of OnOpened. OnDrop and OnSubBagDrop pass drops this panel does
    /// not handle itself to outside listeners.
    /// </summary>
    public event Action OnOpenUI;
    public event Action<UI_NewInventoryIcon, PointerEventData> OnDrop;
    public event Action<UI_SubBagIcon, PointerEventData> OnSubBagDrop;

    /// <summary>
    /// Work per frame, in this order: belt check, controller shortcuts (engrave hold, throw,
    /// rotate), identify-cursor fade, inventory anchor slide, set-effect sort and rebuild, skill
    /// panel slide, one queued combo animation, and refresh of charm icons flagged dirty. A return
    /// inside the shortcut block ends the whole frame's work, so the steps after it wait until the
    /// next frame.
    /// </summary>
    private void Update()
    {
        if (beltUiTrigger.IsTriggered())
        {
            // The belt image is shown only while the avatar's "BeltUi" custom stat is above zero.
            // Zero or a negative value hides it.
            if (playerAvatar)
            {
                // 해당 커스텀 스탯 값을 벨트 ui 오픈으로 확인한다.
                beltImage.gameObject.SetActive(playerAvatar.GetCustomStat("BeltUi") > 0);
            }
        }

        if (UIInputModule.current)
        {
            if (UIInputModule.current.engraveTabletAction.action.WasPressedThisFrame())
            {
                // Every press restarts the fill from zero, even when no engrave target is found
                // below.
                engravingInputTimer.SetTimer(0.0f);

                // UI_CharacterStatusPanel에서 아이템을 새김
                if (inventoryMode == EInventoryMode.None
                && EventSystem.current.currentSelectedGameObject
                && EventSystem.current.currentSelectedGameObject.TryGetComponent<UI_NewInventoryIcon>(out var icon))
                {
                    // With no engravings left the press is ignored. This return also ends the rest
                    // of this frame's Update, including the fades and sync work below.
                    if (playerAvatar.Inventory.tabletEngravingCount == 0)
                    {
                        return;
                    }

                    if (icon.Item != null
                    && icon.Item.Entity.type == EItemType.StoneTablet)
                    {
                        if (itemIcons.Contains(icon))
                        {
                            engravingIcon = icon;
                            engravingImage = Instantiate(engravingImagePrefab, icon.transform);
                        }
                    }
                    else 
                    {
                        // 이치에서 드랍한 아이템을 새김
                        var itemPicker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
                        // When the selected slot is empty or not a tablet, the slot becomes the
                        // target where a held reward tablet will be engraved. The controller
                        // picker's reward is checked first, and the mouse picker's only when the
                        // controller holds none. A held reward that is not a StoneTablet sets
                        // nothing.
                        if (itemPicker.CurrentSephiriteReward)
                        {
                            var item = ItemDatabase.FindItemById(itemPicker.CurrentSephiriteReward.reward.entityID);
                            if (item.type == EItemType.StoneTablet)
                            {
                                engravingIcon = icon;
                                engravingImage = Instantiate(engravingImagePrefab, icon.transform);
                            }
                        }
                        // 이치에서 드래그 앤 드롭한 상태로 아이템을 새김
                        else if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward
                        && ItemDatabase.FindItemById(UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward.reward.entityID).type
                        == EItemType.StoneTablet)
                        {
                            engravingIcon = icon;
                            engravingImage = Instantiate(engravingImagePrefab, icon.transform);
                        }
                    }
                }
            }
            // 입력이 해제 된 상황
            else if (!UIInputModule.current.engraveTabletAction.action.IsPressed())
            {
                // Releasing the key before the fill completes cancels the hold: the target is
                // dropped and the fill image destroyed, so the next press starts again from zero.
                engravingIcon = null;
                if (engravingImage)
                {
                    Destroy(engravingImage.gameObject);
                    engravingImage = null;
                }

            }

            // 석판 새김 단축키가 눌려있는 상태
            if (engravingIcon)
            {
                if (engravingImage)
                {
                    // The fill image shows how far the hold has gone, from 0 just after the press
                    // to 1 when the timer completes.
                    engravingImage.fillAmount = engravingInputTimer.Ratio;
                }
                
                // 타이머가 끝났을 때 새김 발동
                if (engravingInputTimer.Update(Time.deltaTime))
                {
                    // When the timer completes, OnItemLongClicked does the engraving.
                    // engravingIcon is cleared right after, so one hold engraves once even if the
                    // key stays down.
                    OnItemLongClicked(engravingIcon);

                    engravingIcon = null;
                    
                    if (engravingImage)
                    {
                        Destroy(engravingImage.gameObject);
                        engravingImage = null;
                    }
                }


                // While a hold is in progress the throw and rotate shortcuts are not read, and the
                // fades, slides and sync work below are skipped for this frame.
                return;
            }
            else
            {
                // 아이템 버리기 키가 눌린 상황
                if (UIInputModule.current.throwItemControlAction.action.WasPressedThisFrame())
                {
                    // Throwing is ignored while the game-over label is open.
                    if (UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened) return;

                    // 그리드 버리기
                    if (inventoryMode == EInventoryMode.None
                        && EventSystem.current.currentSelectedGameObject)
                    {
                        // 그리드 내부에 있는 아이템 버리기
                        if (EventSystem.current.currentSelectedGameObject.TryGetComponent<UI_NewInventoryIcon>(out var icon))
                        {
                            // The loop only confirms that the selected icon belongs to this grid.
                            // Potion icons and icons from other panels do not match, so nothing is
                            // thrown for them.
                            foreach (var j in itemIcons)
                            {
                                if (j == icon)
                                {
                                    // 해당 아이템이 비어있지 않음
                                    if (icon.Item != null)
                                    {
                                        // Item and position are copied into locals so the quantity
                                        // callback, which runs after the number box closes, throws
                                        // from the slot that was selected when the key was
                                        // pressed.
                                        var item = icon.Item;
                                        var tempX = icon.X;
                                        var tempY = icon.Y;

                                        var itemStack = item.Quantity;
                                        // 아이템 스택이 1인 상황
                                        if (itemStack == 1)
                                        {
                                            // A single item is thrown at once with 0 as the
                                            // quantity argument. Larger stacks go through the
                                            // number box below, and the chosen amount is narrowed
                                            // to sbyte for DropItem.
                                            itemDropZone.DropItem(itemDropPositionOnController.position + new Vector3(UnityEngine.Random.Range(-200, 200),
                                                UnityEngine.Random.Range(-60, 60)), playerAvatar.Inventory, item, tempX, tempY, 0);

                                            break;
                                        }

                                        // 아이템 스택 수량을 물어보는 mb
                                        UIManager.Instance.GetElement<UI_MessageBox_Number>()
                                            .Open(dropNumberMessage.ToString(), (quantity) =>
                                                {
                                                    itemDropZone.DropItem(
                                                        itemDropPositionOnController.position + new Vector3(
                                                            UnityEngine.Random.Range(-200, 200),
                                                            UnityEngine.Random.Range(-60, 60)),
                                                        playerAvatar.Inventory, item, tempX, tempY, (sbyte)quantity);
                                                },
                                                null,
                                                itemStack, 1, itemStack);
                                        break;
                                    }
                                }
                            }
                        }
                        // 보조 가방 내부에 있는 아이템 버리기
                        else if (EventSystem.current.currentSelectedGameObject.TryGetComponent<UI_SubBagIcon>(out var subBagIcon))
                        {
                            // A sub-bag throw needs the icon to belong to this panel, a bound
                            // inventory and an occupied slot. Instance ID, slot and quantity are
                            // copied first so the number-box callback uses the values from the key
                            // press.
                            if (subBagIcons.Contains(subBagIcon)
                                && subBagIcon.Inventory
                                && subBagIcon.Inventory.subBagMatrix.TryGetValue(subBagIcon.X, out var data))
                            {
                                var inventory = subBagIcon.Inventory;
                                var x = subBagIcon.X;
                                var instanceID = data.instanceID;
                                sbyte quantity = data.quantity;

                                // A quantity of 0 or 1 is thrown at once with 0 as the quantity
                                // argument, and only larger stacks ask how many to throw.
                                if (quantity <= 1)
                                {
                                    itemDropZone.DropSubBagItem(
                                        itemDropPositionOnController.position + new Vector3(
                                            UnityEngine.Random.Range(-200, 200),
                                            UnityEngine.Random.Range(-60, 60)),
                                        inventory, instanceID, x, 0);
                                }
                                else
                                {
                                    UIManager.Instance.GetElement<UI_MessageBox_Number>()
                                        .Open(dropNumberMessage.ToString(), (inputQuantity) =>
                                            {
                                                itemDropZone.DropSubBagItem(
                                                    itemDropPositionOnController.position +
                                                    new Vector3(UnityEngine.Random.Range(-200, 200),
                                                        UnityEngine.Random.Range(-60, 60)),
                                                    inventory, instanceID, x, (sbyte)inputQuantity);
                                            },
                                            null,
                                            quantity, 1, quantity);
                                }
                            }
                        }
                    }
                }
                // 아이템 회전 키가 눌린 상황
                else if (UIInputModule.current.rotateItemControlAction.action.WasPressedThisFrame())
                {
                    // Rotation goes to the first holder that has something, in this order: mouse
                    // picker picked-up item, controller picked-up item, mouse draggable,
                    // controller draggable, mouse reward, controller reward, and last the selected
                    // grid icon or temporary icon. Only that first match is rotated.
                    var selected = EventSystem.current.currentSelectedGameObject;

                    if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp)
                    {
                        UnityEngine.Debug.Log("UI_NewItemPicker 아이템 회전");
                        var picked = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp;

                        if (picked
                            && picked.Item != null
                            && picked.Item.Entity.type == EItemType.StoneTablet)
                        {
                            // A picked-up tablet is rotated by a click action at its own grid
                            // position, the same call OnTabletRotate makes. Picked-up items that
                            // are not tablets are ignored.
                            picked.Inventory.DoClickAction(new ItemPosition(picked.Item.XIdx, 
                                picked.Item.YIdx));
                        }
                    }
                    else if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp)
                    {
                        UnityEngine.Debug.Log("UI_NewItemPicker_Controller 아이템 회전");
                        var picked = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp;

                        if (picked
                            && picked.Item != null
                            && picked.Item.Entity.type == EItemType.StoneTablet)
                        {
                            picked.Inventory.DoClickAction(new ItemPosition(picked.Item.XIdx, 
                                picked.Item.YIdx));
                        }
                    }
                    // UI_NewItemPicker의 currentDraggable이 존재
                    else if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentDraggable)
                    {
                        UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentDraggable.Rotate();
                    }
                    // UI_NewItemPicker_Controller의 currentDraggable이 존재
                    else if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentDraggable)
                    {
                        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentDraggable.Rotate();
                    }
                    // 이치 보상이 Grab된 상황
                    else if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward)
                    {
                        var sephirite = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward.Sephirite;
                        if (sephirite)
                        {
                            // The reward's rotation steps through 0, 1, 2, 3 and back to 0. For
                            // example, rotation 3 becomes (3 + 1) % 4 = 0.
                            sephirite.Rotate((sephirite.rotation + 1) % 4);
                        }
                    }
                    // 이치 보상이 Grab된 상황
                    else if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward)
                    {
                        var sephirite = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward.Sephirite;
                        if (sephirite)
                        {
                            sephirite.Rotate((sephirite.rotation + 1) % 4);
                        }
                    }
                    // 조작하던 대상이 그리드 내부에 존재
                    else if (selected)
                    {
                        // 선택한 아이템이 그리드 내부
                        if (selected.TryGetComponent<UI_NewInventoryIcon>(out var icon))
                        {
                            // Only grid icons are rotated through OnTabletRotate. A selected
                            // potion icon is not in itemIcons and is ignored.
                            if (itemIcons.Contains(icon))
                            {
                                OnTabletRotate(icon);
                            }
                        }
                        // 선택한 아이템이 그리드 내부가 아님
                        else if (selected.TryGetComponent<UI_DraggableTempItemIcon>(out var draggableItemIcon))
                        {
                            draggableItemIcon.Rotate();
                        }
                    }
                }
            }
        }


        if (identifiedCursorTimer.Update(Time.deltaTime))
        {
            // The fade starts only after the timer reports done. The alpha is clamped at 0 so
            // later frames keep it hidden.
            var alpha = identifiedCursorGroup.alpha;
            alpha -= Time.deltaTime;
            if (alpha < 0)
            {
                alpha = 0;
            }

            identifiedCursorGroup.alpha = alpha;
        }

        if (anchorAnimation)
        {
            // Speed starts at 3 when SetInventoryAnchorX begins a slide and drops by 6 per second
            // down to 1. For example, after 1/3 of a second the speed has reached 1, so the slide
            // eases out from triple speed to normal speed.
            anchorAnimationSpeed -= Time.deltaTime * 6.0f;
            if (anchorAnimationSpeed < 1) anchorAnimationSpeed = 1;

            if (anchorChangeTimer.Update(Time.deltaTime * anchorAnimationSpeed))
            {
                // On completion the anchors are set exactly to the target and the grid buttons
                // turned off at the start of the slide become interactable again.
                anchorAnimation = false;
                tooltipsParent.anchorMax = tooltipsParent.anchorMin = new Vector2(targetAnchorX, 0.5f);
                inventoryParent.anchorMin = new Vector2(targetAnchorX, inventoryParent.anchorMin.y);
                inventoryParent.anchorMax = new Vector2(targetAnchorX, inventoryParent.anchorMax.y);

                foreach (var icon in itemIcons)
                {
                    icon.button.interactable = true;
                }
            }
            else
            {
                // Between frames the anchor x is interpolated by the timer's ratio from the start
                // value taken when the slide began.
                var anchorX = Mathf.Lerp(startAnchorX, targetAnchorX, anchorChangeTimer.Ratio);
                tooltipsParent.anchorMax = tooltipsParent.anchorMin = new Vector2(anchorX, 0.5f);
                inventoryParent.anchorMin = new Vector2(anchorX, inventoryParent.anchorMin.y);
                inventoryParent.anchorMax = new Vector2(anchorX, inventoryParent.anchorMax.y);
            }

            // The anchored position is reset every frame so that only the changing anchor moves
            // the panel.
            inventoryParent.anchoredPosition = Vector2.zero;
        }

        if (setEffectOrderChanged)
        {
            var elements = setEffectElements.Values.ToList();
            // Sorting by comboCount in ascending order and then moving each element to the first
            // sibling leaves the highest combo first. For example, counts 1, 3, 2 sort to 1, 2, 3
            // and end up in sibling order 3, 2, 1.
            elements.Sort(((a, b) => a.comboCount - b.comboCount));
            foreach (var element in elements)
            {
                element.transform.SetAsFirstSibling();
            }
            setEffectOrderChanged = false;
        }

        if (requestRebuildSetEffectElements)
        {
            // The rebuild happens here instead of in the sync callbacks, so a burst of changes in
            // one frame destroys and recreates the elements only once.
            RebuildSetEffectElements();
            requestRebuildSetEffectElements = false;
        }

        if (setAndSkillParent.gameObject.activeSelf)
        {
            // The panel eases toward its on-screen target while the selected object is inside one
            // of the skill or set-effect areas or is the weapon toggle, and back to its saved x
            // otherwise. Each frame it moves a fraction of deltaTime × 5 of the remaining
            // distance.
            var selGo = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;

            // Transform.IsChildOf also returns true when selGo is the area itself, so selecting
            // the container counts as focus inside.
            bool SelInside(Transform t) => selGo && t && selGo.transform.IsChildOf(t);
            bool focusInside =
                SelInside(skillPanel) ||
                SelInside(skillIconZone) ||
                SelInside(setEffectPanel) ||
                SelInside(setEffectZone) ||
                (showWeaponToggle && selGo == showWeaponToggle.gameObject);

            if (focusInside && !ignoreMouseUpAction)
            {
                float x = Mathf.Lerp(setAndSkillParent.anchoredPosition.x, targetSetEffectAnchorX, Time.deltaTime * 5.0f);
                setAndSkillParent.anchoredPosition = new Vector2(x, 0);
            }
            else
            {
                float x = Mathf.Lerp(setAndSkillParent.anchoredPosition.x, savedSetEffectAnchorX, Time.deltaTime * 5.0f);
                setAndSkillParent.anchoredPosition = new Vector2(x, 0);
            }
        }

        if (requestComboEffectChanged.Count > 0)
        {
            // Only one category is handled per frame. Every grid icon whose entity lists that
            // category and has a combo animator restarts the animation. The combo count passed
            // with the message is not kept.
            var categoryName = requestComboEffectChanged.Dequeue();
            UnityEngine.Debug.Log("HandleComboEffectMessageReceived : " + categoryName);
            foreach (var data in itemIconMergedDatas)
            {
                if (!data || !data.icon) continue;
                var item = data.icon.Item;
                if (item == null || item.Entity == null) continue;
                if ((item.Entity.categories.Contains(categoryName)) &&
                    data.comboEffectAnimator)
                {
                    data.comboEffectAnimator.gameObject.SetActive(true);
                    data.comboEffectAnimator.ResetAnimation();
                }
            }
        }

        // 갱신 요청이 있는 부적 아이콘을 강제로 갱신한다
        foreach (var charm in playerAvatar.Inventory.charms.Values)
        {
            // Charms flagged with itemUpdateDirtyBit have their icon refreshed. The bit is cleared
            // before the refresh so a failing refresh is logged once instead of repeating every
            // frame. Re-running OnItemSelected for the focused icon redraws its tooltip and frames
            // with the new data.
            if (!charm || !charm.itemUpdateDirtyBit)
                continue;
            charm.itemUpdateDirtyBit = false;

            try
            {
                var icon = cachedItemIcons[charm.xIdx][charm.yIdx];
                if (icon)
                {
                    icon.UpdateIcon();
                    if (EventSystem.current.currentSelectedGameObject == icon.gameObject)
                    {
                        OnItemSelected(icon);
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Error updating charm icon: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Rebuilds the grid from nothing: ClearItemIcons destroys the old clones, the jagged arrays
    /// are allocated as width by height, and one clone is made for each storage index at the
    /// position from IdxToPos. Each sync matrix is then replayed through its handler with OP_CLEAR
    /// as the operation. The handlers ignore the operation and the passed value and read the
    /// current matrix entry, so this brings the new icons up to date.
    /// </summary>
    private void CreateItemIcons(int width, int height, int itemStorage)
    {
        ClearItemIcons();

        // Arrays are reallocated on every rebuild, so references to frames or icons taken before a
        // storage change are stale after it.
        cachedItemIcons = new UI_NewInventoryIcon[width][];
        cachedStoneTabletFrames = new UI_StoneTabletAppliedFrame[width][];
        cachedCharmCriteriaFrames = new UI_CharmCriteriaFrame[width][];
        cachedInventoryLevelFrames = new UI_InventoryLevelFrame[width][];
        cachedItemReddots = new GameObject[width][];
        cachedItemIconCanvases = new Canvas[width][];


        for (int x = 0; x < playerAvatar.Inventory.Width; x++)
        {
            cachedItemIcons[x] = new UI_NewInventoryIcon[height];
            cachedStoneTabletFrames[x] = new UI_StoneTabletAppliedFrame[height];
            cachedCharmCriteriaFrames[x] = new UI_CharmCriteriaFrame[height];
            cachedInventoryLevelFrames[x] = new UI_InventoryLevelFrame[height];
            cachedItemReddots[x] = new GameObject[height];

            cachedItemIconCanvases[x] = new Canvas[height];

            for (int y = 0; y < height; y++)
            {
                cachedItemIcons[x][y] = null;
                cachedStoneTabletFrames[x][y] = null;
                cachedCharmCriteriaFrames[x][y] = null;
                cachedInventoryLevelFrames[x][y] = null;
                cachedItemReddots[x][y] = null;

                cachedItemIconCanvases[x][y] = null;
            }
        }

        for (int i = 0; i < itemStorage; i++)
        {
            var pos = playerAvatar.Inventory.IdxToPos(i);
            // The clone is parented under inventoryZone and activated, because the prefab may be
            // stored inactive.
            var itemIconMergedData = Instantiate(itemIconPrefab, inventoryZone);
            itemIconMergedData.gameObject.SetActive(true);
            itemIconMergedDatas.Add(itemIconMergedData);
            var itemIcon = itemIconMergedData.icon;
            itemIcon.rectTransform.sizeDelta = cellSize;
            // Cell x grows to the right from paddingBottomLeft.x and cell y grows downward from
            // paddingTopRight.y, with one spacing per earlier cell. With the defaults, position
            // (2,1) is placed at x = 2×38 + 21 + 2×2 = 101 and y = -(1×38 + 23 + 1×2) = -63.
            itemIcon.rectTransform.anchoredPosition = new Vector2(
                pos.x * cellSize.x + paddingBottomLeft.x + spacing.x * pos.x,
                -(pos.y * cellSize.y + paddingTopRight.y + spacing.y * pos.y));
            itemIcon.SetItemReference(playerAvatar.Inventory, pos.x, pos.y);
            // The four subscriptions here are the ones ClearItemIcons removes. Any new
            // subscription needs a matching removal there, or destroyed icons keep calling into
            // this panel.
            itemIcon.OnClick += OnItemClicked;
            itemIcon.OnSelected += OnItemSelected;
            itemIcon.OnDeselected += OnItemDeselected;
            itemIcon.OnDroppedSomething += HandleDrop;

            itemIcons.Add(itemIcon);

            cachedItemIcons[pos.x][pos.y] = itemIcon;
            cachedStoneTabletFrames[pos.x][pos.y] = itemIconMergedData.stoneTabletFrame;
            cachedCharmCriteriaFrames[pos.x][pos.y] = itemIconMergedData.charmCriteriaFrame;
            cachedInventoryLevelFrames[pos.x][pos.y] = itemIconMergedData.inventoryLevelFrame;

            cachedItemIconCanvases[pos.x][pos.y] = itemIconMergedData.itemIconCanvas;

            cachedItemReddots[pos.x][pos.y] = itemIconMergedData.itemReddot;

            // The passed value is ignored by the handlers, which read the matrix again themselves.
            // It is given only to satisfy the handler signature.
            HandleSlotLevelChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR, new ItemPosition(pos.x, pos.y),
                playerAvatar.Inventory.levelMatrix.GetValueOrDefault(new ItemPosition(pos.x, pos.y), 0));
            HandleSlotMultiplyLevelChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR,
                new ItemPosition(pos.x, pos.y),
                playerAvatar.Inventory.multiplyLevelMatrix.GetValueOrDefault(new ItemPosition(pos.x, pos.y), 0));
            // A missing max-level entry is replayed here as 0, but HandleSlotMaxLevelChanged
            // applies -1 when the matrix has no entry for the slot.
            HandleSlotMaxLevelChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR,
                new ItemPosition(pos.x, pos.y),
                playerAvatar.Inventory.maxLevelMatrix.GetValueOrDefault(new ItemPosition(pos.x, pos.y), 0));
            HandleSlotDisableChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR, new ItemPosition(pos.x, pos.y),
                playerAvatar.Inventory.disableMatrix.GetValueOrDefault(new ItemPosition(pos.x, pos.y), 0));
            HandleSlotCriteriaChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR,
                new ItemPosition(pos.x, pos.y),
                playerAvatar.Inventory.ignoreCriteriaMatrix.GetValueOrDefault(new ItemPosition(pos.x, pos.y), 0));
        }

        if (itemIcons.Count > 0)
        {
            // Focus enters the panel at the first created icon, the one for storage index 0.
            defaultSelectable = itemIcons[0].gameObject;
        }
    }


    /// <summary>
    /// Must be called before the panel is opened, because OnOpened, Update and the handlers read
    /// playerAvatar and its inventory. Subscriptions come first, the potion and sub-bag icons are
    /// bound next, and then the grid is built and sized. The slot handlers return early until
    /// CreateItemIcons has created the arrays.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        this.playerAvatar = playerObject.GetComponent<PlayerAvatar>();

        playerAvatar.Inventory.levelMatrix.OnChange += HandleSlotLevelChanged;
        playerAvatar.Inventory.multiplyLevelMatrix.OnChange += HandleSlotMultiplyLevelChanged;
        playerAvatar.Inventory.maxLevelMatrix.OnChange += HandleSlotMaxLevelChanged;
        playerAvatar.Inventory.disableMatrix.OnChange += HandleSlotDisableChanged;
        playerAvatar.Inventory.ignoreCriteriaMatrix.OnChange += HandleSlotCriteriaChanged;

        playerAvatar.Inventory.OnItemAddedForClient += HandleItemAdded;
        playerAvatar.Inventory.OnItemUpdatedForClient += OnItemUpdated;
        playerAvatar.Inventory.OnItemRemovedForClient += OnItemRemoved;
        playerAvatar.Inventory.OnInventoryStorageChangedClientside += OnInventoryStorageChanged;
        playerAvatar.Inventory.OnItemIdentified += HandleItemIdentified;
        playerAvatar.Inventory.OnClear += HandleInventoryClear;
        playerAvatar.Inventory.currentAppliedSetEffect.OnChange += HandleSetEffectChanged;
        playerAvatar.Inventory.lastAppliedComboEffects.OnChange += HandleLastAppliedComboEffectsChanged;
        playerAvatar.Inventory.OnPotionStorageCountChanged += SetPotionStorageCount;
        playerAvatar.Inventory.OnSubBagStorageCountChanged += SetSubBagStorageCount;

        playerAvatar.Inventory.temporaryInventory.Callback += UpdaeTempInventoryUI;
        playerAvatar.Inventory.OnUniquePairEnchantedClientside += HandleUniquePairEnchanted;
        playerAvatar.customStats.OnChange += HandleCustomStatChanged;

        playerAvatar.Inventory.OnCharmEffectRefreshedForClient += HandleCharmEffectRefreshed;

        playerAvatar.Inventory.OnTabletRotatedClientside += HandleTabletRotated;
        playerAvatar.Inventory.subBagMatrix.OnChange += OnSubBagItemUpdated;

        // 마술 콤보 이펙트 리프레시
        playerAvatar.Inventory.charms.OnChange += HandleCharmChanged;

        playerAvatar.Inventory.OnComboEffectMessageReceivedClientside += HandleComboEffectMessageReceived;

        integratedActionController = playerObject.GetComponent<IntegratedActionController>();
        integratedActionController.OnUpdatedTotalAction += UpdateTotalAction;
        integratedActionController.OnUpdatedQuickSlot += UpdateCastQuickSlot;

        // Potion slots are bound with row 100 so clicks and updates on them reach the potion
        // branches, which check y == 100.
        for (sbyte i = 0; i < potionIcons.Length; i++)
        {
            potionIcons[i].SetItemReference(playerAvatar.Inventory, i, 100);
            potionIcons[i].OnClick += OnItemClicked;
            potionIcons[i].OnSelected += OnItemSelected;
            potionIcons[i].OnDeselected += OnItemDeselected;
            potionIcons[i].OnDroppedSomething += HandleDrop;
        }

        // Called once here so potion slots match the current count before any change event
        // arrives.
        SetPotionStorageCount(playerAvatar.Inventory.numberOfPotionStorage);

        // Always creates 18 sub-bag icons. SetSubBagStorageCount then shows only as many as the
        // inventory has, so that count must not exceed 18.
        for (sbyte i = 0; i < 18; i++)
        {
            var icon = Instantiate(subBagIconPrefab, subBagZone);
            icon.SetItemReference(playerAvatar.Inventory, i);
            
            // The lambda reads TooltipsParent each time, so an override set later also applies to
            // sub-bag tooltips.
            icon.GetTooltipsParent = (() => TooltipsParent);
            icon.OnClick += OnSubBagItemClicked;
            icon.OnDroppedSomething += HandleDropSubBag;
            // The zone is turned off here on each pass and turned back on by SetSubBagStorageCount
            // below when the count is above zero.
            subBagZone.gameObject.SetActive(false);
            subBagIcons.Add(icon);

            // The icon's merged data gets the scroll content and base object, and its canvas is
            // stored at the same index as the icon for the highlight code.
            var data = icon.GetComponent<UI_InventoryIconMergedData>();
            data.scrollContent = inventoryScrollParent;
            data.baseObject = subBagZone;
            subBagIconCanvases.Add(data.itemIconCanvas);
        }

        SetSubBagStorageCount(playerAvatar.Inventory.numberOfSubBagStorage);

        // The cover is moved to the last sibling so it draws over the newly added sub-bag icons
        // when MysticPot or TabletMix mode turns it on.
        subBagCover.SetAsLastSibling();

        CreateItemIcons(playerAvatar.Inventory.Width, playerAvatar.Inventory.Height,
            playerAvatar.Inventory.CurrentInventoryStorage);

        UpdateInventorySize(playerAvatar.Inventory.Width, playerAvatar.Inventory.Height, playerAvatar.Inventory.numberOfPotionStorage, playerAvatar.Inventory.numberOfSubBagStorage);

        // Built right away so the set-effect list is filled before the first sync change arrives.
        RebuildSetEffectElements();
    }

    /// <summary>
    /// Removes the four icon subscriptions, destroys the merged prefab clones that own the icons
    /// and frames, and sets the cached arrays to null, so handlers that check for null do nothing
    /// until the next CreateItemIcons.
    /// </summary>
    private void ClearItemIcons()
    {
        foreach (var itemIcon in itemIcons)
        {
            itemIcon.OnClick -= OnItemClicked;
            itemIcon.OnSelected -= OnItemSelected;
            itemIcon.OnDeselected -= OnItemDeselected;
            itemIcon.OnDroppedSomething -= HandleDrop;
        }

        foreach (var itemIconGO in itemIconMergedDatas)
        {
            Destroy(itemIconGO.gameObject);
        }

        itemIcons.Clear();
        itemIconMergedDatas.Clear();

        cachedItemIcons = null;
        cachedStoneTabletFrames = null;
        cachedCharmCriteriaFrames = null;
        cachedInventoryLevelFrames = null;
        cachedItemReddots = null;
        cachedItemIconCanvases = null;

        defaultSelectable = null;
    }

    /// <summary>
    /// Reverses Connect: every inventory, custom-stat and controller subscription is removed,
    /// potion icons are unhooked but kept, grid and sub-bag icons are destroyed, quick-slot badges
    /// are detached and skill icons destroyed. After this call playerAvatar is null, so the panel
    /// must not be opened or updated until Connect runs again.
    /// </summary>
    public void Disconnect()
    {
        playerAvatar.Inventory.levelMatrix.OnChange -= HandleSlotLevelChanged;
        playerAvatar.Inventory.multiplyLevelMatrix.OnChange -= HandleSlotMultiplyLevelChanged;
        playerAvatar.Inventory.maxLevelMatrix.OnChange -= HandleSlotMaxLevelChanged;
        playerAvatar.Inventory.disableMatrix.OnChange -= HandleSlotDisableChanged;
        playerAvatar.Inventory.ignoreCriteriaMatrix.OnChange -= HandleSlotCriteriaChanged;
        playerAvatar.Inventory.OnItemAddedForClient -= HandleItemAdded;
        playerAvatar.Inventory.OnItemUpdatedForClient -= OnItemUpdated;
        playerAvatar.Inventory.OnInventoryStorageChangedClientside -= OnInventoryStorageChanged;

        playerAvatar.Inventory.OnItemIdentified -= HandleItemIdentified;
        playerAvatar.Inventory.OnItemRemovedForClient -= OnItemRemoved;

        playerAvatar.Inventory.OnClear -= HandleInventoryClear;

        playerAvatar.Inventory.currentAppliedSetEffect.OnChange -= HandleSetEffectChanged;
        playerAvatar.Inventory.lastAppliedComboEffects.OnChange -= HandleLastAppliedComboEffectsChanged;

        playerAvatar.Inventory.OnPotionStorageCountChanged -= SetPotionStorageCount;
        playerAvatar.Inventory.OnSubBagStorageCountChanged -= SetSubBagStorageCount;

        playerAvatar.Inventory.temporaryInventory.Callback -= UpdaeTempInventoryUI;
        playerAvatar.customStats.OnChange -= HandleCustomStatChanged;
        playerAvatar.Inventory.OnUniquePairEnchantedClientside -= HandleUniquePairEnchanted;

        playerAvatar.Inventory.charms.OnChange -= HandleCharmChanged;

        playerAvatar.Inventory.OnCharmEffectRefreshedForClient -= HandleCharmEffectRefreshed;

        playerAvatar.Inventory.OnComboEffectMessageReceivedClientside -= HandleComboEffectMessageReceived;
        playerAvatar.Inventory.OnTabletRotatedClientside -= HandleTabletRotated;
        playerAvatar.Inventory.subBagMatrix.OnChange -= OnSubBagItemUpdated;

        // playerAvatar is cleared only after every inventory unsubscription above, which all go
        // through it.
        playerAvatar = null;

        integratedActionController.OnUpdatedQuickSlot -= UpdateCastQuickSlot;
        integratedActionController.OnUpdatedTotalAction -= UpdateTotalAction;
        integratedActionController = null;

        foreach (var icon in potionIcons)
        {
            icon.OnClick -= OnItemClicked;
            icon.OnSelected -= OnItemSelected;
            icon.OnDeselected -= OnItemDeselected;
            icon.OnDroppedSomething -= HandleDrop;
        }

        ClearItemIcons();

        foreach (var element in subBagIcons)
        {
            if (element)
            {
                element.OnClick -= OnSubBagItemClicked;
                element.OnDroppedSomething -= HandleDropSubBag;
                Destroy(element.gameObject);
            }
        }

        subBagIcons.Clear();
        subBagIconCanvases.Clear();

        // 초기화
        foreach (var castImage in castQuickSlotImages)
        {
            // Badges are detached from the skill icons before those icons are destroyed below, so
            // they are not destroyed along with them.
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }

        foreach (var castImage in castQuickSlotImagesWeapon)
        {
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }

        foreach (var icon in skillIcons)
        {
            Destroy(icon.gameObject);
        }

        skillIcons.Clear();
    }

    /// <summary>
    /// Engraves when the hold finishes. A reward held by the controller picker comes first, then
    /// one held by the mouse picker, and only when neither holds a reward is the hovered slot's own
    /// placed tablet engraved. A held reward that is not a tablet ends the call without engraving
    /// anything.
    /// </summary>
    private void OnItemLongClicked(UI_NewInventoryIcon icon)
    {
        if (playerAvatar.Inventory.tabletEngravingCount == 0)
        {
            return;
        }

        var controllerReward = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward;
        if (controllerReward != null)
        {
            var entity = ItemDatabase.FindItemById(controllerReward.reward.entityID);
            if (entity && entity.type == EItemType.StoneTablet)
            {
                // The reward is engraved into the slot under the cursor, using the reward's
                // current rotation, so turning it before the hold completes changes the result.
                playerAvatar.Inventory.CmdCreateFixedEngravingFromExternalItem(controllerReward.reward.entityID,
                    controllerReward.reward.instanceID, controllerReward.Sephirite.rotation, icon.X, icon.Y);
                // The green flash lasts 0.2 seconds in unscaled time, so it still plays while the
                // game is paused or slowed.
                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0.0f, 1f, 0.0f, 0.2f), 0.2f, EFlashScreenTImeType.UNSCALED);
                engravingSoundEvent.Play();

                var rewardPanel = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
                if (rewardPanel && rewardPanel.IsOpened)
                {
                    // The open reward panel is told the reward went to this slot, and the held
                    // reward is then cleared so it cannot be placed a second time.
                    rewardPanel.AcquireSephiriteRewardByUIElement(controllerReward, new ItemPosition(icon.X, icon.Y), true);
                }

                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
            }

            return;
        }

        var pickerReward = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward;
        if (pickerReward != null)
        {
            var entity = ItemDatabase.FindItemById(pickerReward.reward.entityID);
            if (entity && entity.type == EItemType.StoneTablet)
            {
                playerAvatar.Inventory.CmdCreateFixedEngravingFromExternalItem(pickerReward.reward.entityID,
                    pickerReward.reward.instanceID, pickerReward.Sephirite.rotation, icon.X, icon.Y);
                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0.0f, 1f, 0.0f, 0.2f), 0.2f, EFlashScreenTImeType.UNSCALED);
                engravingSoundEvent.Play();

                var rewardPanel = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
                if (rewardPanel && rewardPanel.IsOpened)
                {
                    rewardPanel.AcquireSephiriteRewardByUIElement(pickerReward, new ItemPosition(icon.X, icon.Y), true);
                }

                UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
            }

            return;
        }

        if (icon.Item != null)
        {
            var entity = icon.Item.Entity;
            // A placed item is engraved only when it has a live StoneTablet component, so a tablet
            // entity without one is skipped.
            if (entity && entity.type == EItemType.StoneTablet && icon.Item.StoneTablet != null)
            {
                playerAvatar.Inventory.CmdCreateFixedEngravingFromInventory(icon.Item.StoneTablet);
                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0.0f, 1f, 0.0f, 0.2f), 0.2f, EFlashScreenTImeType.UNSCALED);
                engravingSoundEvent.Play();
            }
        }
    }

    /// <summary>
    /// Prepares the panel each time it opens. When the reward, shop, mystic pot or tablet mix panel
    /// is already open, the grid moves to anchor 0.66 and the set and skill panel to x = 226,
    /// otherwise the panel is placed at x = -226. After that it works out how far the set-effect
    /// panel must move to be fully on screen and schedules the sub-bag tutorial.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();

        for (int i = 0; i < weaponIcons.Length; i++)
        {
            weaponIcons[i].SetWeaponInfo(i);
            if (weaponIcons[i].TryGetComponent<UI_BratavexButton>(out var bratavexBtn))
                bratavexBtn.SetForceNavUpGroup(setEffectZone);
        }

        Refresh();

        foreach (var icon in itemIconMergedDatas)
        {
            // Tablet frames left over from the last session are hidden before anything is
            // selected.
            icon.stoneTabletFrame.HideAll();
        }

        itemDropZone.gameObject.SetActive(true);
        itemDropZone.ResetSize();

        // Reset here and set again below only for the mystic pot and tablet mix cases.
        ignoreMouseUpAction = false;


        if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
        {
            SetInventoryAnchorX(0.66f, true);
            setAndSkillParent.anchoredPosition = new Vector2(226, 0);
            setAndSkillParent.gameObject.SetActive(true);

            itemDropZone.SetSize(shopItemDropZoneSize);
        }
        else if (UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
        {
            SetInventoryAnchorX(0.66f, true);
            setAndSkillParent.anchoredPosition = new Vector2(226, 0);
            setAndSkillParent.gameObject.SetActive(true);

            itemDropZone.SetSize(shopItemDropZoneSize);
        }
        else if (UIManager.Instance.GetElement<UI_MysticPotPanel>().IsOpened)
        {
            SetInventoryAnchorX(0.66f, true);
            setAndSkillParent.anchoredPosition = new Vector2(226, 0);
            setAndSkillParent.gameObject.SetActive(true);
            ignoreMouseUpAction = true;
        }
        else if (UIManager.Instance.GetElement<UI_TabletMixPanel>().IsOpened)
        {
            SetInventoryAnchorX(0.66f, true);
            setAndSkillParent.anchoredPosition = new Vector2(226, 0);
            setAndSkillParent.gameObject.SetActive(true);
            ignoreMouseUpAction = true;
        }
        else
        {
            setAndSkillParent.anchoredPosition = new Vector2(-226, 0);
            setAndSkillParent.gameObject.SetActive(true);

            itemDropZone.SetSize(defaultItemDropZoneSize);
        }

        Vector3[] worldCorners = new Vector3[4];
        setEffectPanel.GetWorldCorners(worldCorners);

        var screenWidth = Screen.width;

        var screenBottomRight = worldCorners[2];
        var screenBottomLeft = worldCorners[0];

        // Converts screen pixels into the parent's UI units. For example, a parent 1920 units wide
        // on a 3840 pixel screen gives 0.5, so 100 pixels of overflow becomes 50 units.
        var screenConvertScale = ((RectTransform)transform.parent).rect.width / screenWidth;

        // If the set-effect panel's left edge is off the screen, the target moves right by that
        // overflow. If its right edge is past the screen width, the target moves left. With
        // worldCorners[0].x = -50 and scale 0.5, the target is the current x plus 25.
        float FindAdjustScreenPosX()
        {
            if (worldCorners[0].x < 0)
            {
                return setAndSkillParent.anchoredPosition.x - worldCorners[0].x * screenConvertScale;
            }
            else if (worldCorners[2].x > screenWidth)
            {
                return setAndSkillParent.anchoredPosition.x + (screenWidth - worldCorners[2].x) * screenConvertScale;
            }

            return setAndSkillParent.anchoredPosition.x;
        }

        // The open-time position is stored as the resting place. Update eases toward the adjusted
        // target only while focus is inside the skill or set-effect areas.
        savedSetEffectAnchorX = setAndSkillParent.anchoredPosition.x;
        targetSetEffectAnchorX = FindAdjustScreenPosX();

        // The tutorial is considered only when the inventory has at least one sub-bag slot.
        if (playerAvatar.Inventory.numberOfSubBagStorage > 0)
        {
            subBagTutorialCoroutine = StartCoroutine(ShowSubBagTutorial());
        }

        OnOpenUI?.Invoke();
    }

    /// <summary>
    /// Waits half a second of scaled time, gives up if a selection mode has started meanwhile, and
    /// shows the tutorial only while the saved "SubBagTutorial" flag is true, which defaults to
    /// true. It then stores false and saves, so the tutorial appears once per save.
    /// </summary>
    private IEnumerator ShowSubBagTutorial()
    {
        yield return new WaitForSeconds(0.5f);

        if (inventoryMode != EInventoryMode.None)
        {
            yield break;
        }

        if (SaveManager.Current.GetBool("SubBagTutorial", true))
        {
            UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(subBagTutorialTitle.ToString(), subBagTutorialImagePrefab, subBagTutorialTextPrefab);
            SaveManager.Current.SetBool("SubBagTutorial", false);
            SaveManager.Save(true);
        }
    }

    public override void OnOpenedLast()
    {
        base.OnOpenedLast();

        // The item box panel opens alongside this one only in single player, when some floor
        // generator is marked as a training floor, and when no reward panel is open. An exception
        // while scanning the generators is logged and counts as no training floor.
        bool isOpenBoxForTrainingRoom = false;
        // 혼자 플레이 중이며 훈련실 층이 존재하면 상자 패널을 함께 연다
        if (playerAvatar && PlayerSpawner.MultiplayerList.Count == 1)
        {
            try
            {
                foreach (var d in FloorGenerator.FloorGenerators)
                {
                    if (d && d.isTrainingFloor)
                    {
                        isOpenBoxForTrainingRoom = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        if (isOpenBoxForTrainingRoom)
        {
            var sephirite = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
            if (!sephirite || !sephirite.IsOpened)
            {
                var itemBox = UIManager.Instance.GetElement<UI_ItemBoxPanel>();
                // The box is tied to this panel before it opens, with false as the second
                // argument.
                itemBox.ControlCombine(this, false);
                itemBox.Open();
            }
        }
    }

    public override void OnAnyUIControlUpdated()
    {
        base.OnAnyUIControlUpdated();

        // 스테이터스 패널이 켜져있으면 비활성화
        bool combineStatSkill = true;
            
        // While the stats panel is open the skill and combo area stops taking input and raycasts,
        // so clicks pass to the stats panel.
        var statPanel = UIManager.Instance.GetElement<UI_StatsPanel>();
        if (statPanel && statPanel.IsOpened)
        {
            combineStatSkill = false;
        }

        skillAndComboZone.interactable = combineStatSkill;
        skillAndComboZone.blocksRaycasts = combineStatSkill;
    }

    private bool enableThrowAllTempStorage = false;

    /// <summary>
    /// Selection modes are left step by step. In Identification or Enchant mode the call only
    /// returns to None and the panel stays open. MysticPot and TabletMix reset their mode and then
    /// close. The throw flag is stored in every case and is read and reset by OnClosed.
    /// </summary>
    public void Close(bool throwAllTempStorage)
    {
        enableThrowAllTempStorage = throwAllTempStorage;

        if (inventoryMode == EInventoryMode.Identification)
        {
            SetInventoryMode(EInventoryMode.None);
            return;
        }

        if (inventoryMode == EInventoryMode.Enchant)
        {
            // The altar is dropped before leaving Enchant so a later enchant cannot use it by
            // accident.
            EnchantBinding = null;
            SetInventoryMode(EInventoryMode.None);
            return;
        }
        else if(inventoryMode == EInventoryMode.MysticPot)
        {
            // The pot's selection is cleared and the binding dropped before leaving the mode.
            ClearMysticPotBinding();
            SetInventoryMode(EInventoryMode.None);
        }
        else if (inventoryMode == EInventoryMode.TabletMix)
        {
            SetInventoryMode(EInventoryMode.None);
        }

        Close();
    }

    public override void CloseFromEsc()
    {
        // Closing with Escape also throws away whatever is left in temporary storage.
        Close(true);
    }

    /**
     * Close 명령 없이 마법항아리 사용 초기화 (그리드에서 해당 부적 강제 제거 등)
     */
    public void ClearMysticPotBinding()
    {
        // The pot's selected items are cleared first, because it still holds them after this panel
        // drops its reference.
        if (MysticPotBinding)
        {
            MysticPotBinding.ClearSelectedItems();
        }

        MysticPotBinding = null;
    }
    
    /// <summary>
    /// Undoes everything tied to one opening: it stops the tutorial, restores the default tooltip
    /// parent, returns to None mode and re-enables picking, drops the identify altar, enchant and
    /// pot bindings, snaps the grid back to anchor 0.5, throws temporary storage if asked, cancels
    /// an engrave hold, and hides dependency, category and unique-pair marks.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        
        if (subBagTutorialCoroutine != null)
        {
            // The coroutine is stopped and its handle cleared so the tutorial cannot appear after
            // the panel closes, and SetInventoryMode does not schedule it again.
            StopCoroutine(subBagTutorialCoroutine);
            subBagTutorialCoroutine = null;
        }
        

        TooltipsParent = null;
        
        


        // Setting None here turns IsPickable back on, so picking works again the next time the
        // panel opens.
        SetInventoryMode(EInventoryMode.None);

        playerAvatar.Inventory.BindedAltarOfIdentify = null;
        EnchantBinding = null;
        EnchantPotionEntityID = -1;
        MysticPotBinding = null;

        SetInventoryAnchorX(0.5f, true);

        if (enableThrowAllTempStorage)
        {
            // Temporary storage items are thrown at the avatar's current position.
            playerAvatar.Inventory.CmdThrowAllTempStorage(playerAvatar.transform.position);
        }

        enableThrowAllTempStorage = false;

        engravingIcon = null;
        if (engravingImage)
        {
            Destroy(engravingImage.gameObject);
            engravingImage = null;
        }

        foreach (var icon in itemIconMergedDatas)
        {
            if (icon)
            {
                if (icon.dependencyFrame) icon.dependencyFrame.gameObject.SetActive(false);
                if (icon.categoryFrame) icon.categoryFrame.SetActive(false);
            }
        }

        UnhighlightUniquePair();
    }


    /// <summary>
    /// Moves the grid and tooltip parents horizontally. With immediately set, the anchors are
    /// applied at once and the grid stays clickable. Otherwise a slide starts from the current
    /// anchor, speed is set to 3 and the grid buttons are turned off until Update finishes the
    /// slide. Tooltips sit 223 units to the right when anchorX is at most 0.5 and to the left
    /// otherwise, and the reversed parent takes the opposite side.
    /// </summary>
    public void SetInventoryAnchorX(float anchorX, bool immediately)
    {
        if (immediately)
        {
            anchorAnimation = false;
            tooltipsParent.anchorMax = tooltipsParent.anchorMin = new Vector2(anchorX, 0.5f);
            tooltipsParentReversed.anchorMax = tooltipsParentReversed.anchorMin = new Vector2(anchorX, 0.5f);
            inventoryParent.anchorMin = new Vector2(anchorX, inventoryParent.anchorMin.y);
            inventoryParent.anchorMax = new Vector2(anchorX, inventoryParent.anchorMax.y);
            inventoryParent.anchoredPosition = new Vector2(0, inventoryParent.anchoredPosition.y);

            foreach (var icon in itemIcons)
            {
                icon.button.interactable = true;
            }
        }
        else
        {
            anchorAnimationSpeed = 3.0f;
            anchorChangeTimer.SetTimer(0);
            anchorAnimation = true;
            // The slide starts from the grid's current anchor, so a new call during a slide
            // carries on from wherever the grid is.
            startAnchorX = inventoryParent.anchorMin.x;
            targetAnchorX = anchorX;

            foreach (var icon in itemIcons)
            {
                icon.button.interactable = false;
            }
        }

        if (anchorX <= 0.5f)
        {
            tooltipsParent.anchoredPosition = new Vector2(223, 0);
            tooltipsParentReversed.anchoredPosition = new Vector2(-223, 0);
        }
        else
        {
            tooltipsParent.anchoredPosition = new Vector2(-223, 0);
            tooltipsParentReversed.anchoredPosition = new Vector2(223, 0);
        }
    }

    /// <summary>
    /// Hides every potion slot and then shows the first count of them. count must not exceed
    /// potionIcons.Length or the loop indexes past the array. The new count is passed directly to
    /// UpdateInventorySize together with the inventory's current size and sub-bag count.
    /// </summary>
    private void SetPotionStorageCount(int count)
    {
        foreach (var potionIcon in potionIcons)
        {
            potionIcon.gameObject.SetActive(false);
        }

        for (int i = 0; i < count; i++)
        {
            potionIcons[i].gameObject.SetActive(true);
        }

        potionZone.gameObject.SetActive(count > 0);

        UpdateInventorySize(playerAvatar.Inventory.Width, playerAvatar.Inventory.Height, count, playerAvatar.Inventory.numberOfSubBagStorage);
    }

    /// <summary>
    /// Same pattern for sub-bag slots. Connect creates 18, so a count above 18 indexes past the
    /// list.
    /// </summary>
    private void SetSubBagStorageCount(int count)
    {
        foreach (var subBagIcon in subBagIcons)
        {
            subBagIcon.gameObject.SetActive(false);
        }

        for (int i = 0; i < count; i++)
        {
            subBagIcons[i].gameObject.SetActive(true);
        }

        subBagZone.gameObject.SetActive(count > 0);

        UpdateInventorySize(playerAvatar.Inventory.Width, playerAvatar.Inventory.Height, playerAvatar.Inventory.numberOfPotionStorage, count);
    }


    /// <summary>
    /// Changes the selection mode. It returns at once if the mode is unchanged. Otherwise it turns
    /// off all covers, turns picking off for every selection mode, marks the eligible grid items
    /// for the new mode, enables sub-bag slots only in None, MysticPot and TabletMix, and then
    /// refreshes the sub-bag marks to match.
    /// </summary>
    public void SetInventoryMode(EInventoryMode mode)
    {
        if (inventoryMode == mode) return;

        inventoryMode = mode;

        if (mode == EInventoryMode.None)
        {
            // The tutorial is scheduled again only when a handle is still stored from OnOpened.
            // ShowSubBagTutorial then shows nothing if the saved flag is already false.
            if (subBagTutorialCoroutine != null)
            {
                if (playerAvatar.Inventory.numberOfSubBagStorage > 0)
                {
                    subBagTutorialCoroutine = StartCoroutine(ShowSubBagTutorial());
                }
            }
        }

        // The cover is moved to the last sibling every time so that, when a mode turns it on, it
        // draws over the grid icons.
        inventoryCover.SetAsLastSibling();
        inventoryCover.gameObject.SetActive(false);
        subBagCover.gameObject.SetActive(false);
        potionStorageCover.gameObject.SetActive(false);


        if (inventoryMode == EInventoryMode.Identification)
        {
            // Picking is turned off in every selection mode so a click chooses a target instead of
            // lifting the item.
            playerAvatar.Inventory.IsPickable = false;

            identificationScreen.gameObject.SetActive(true);

            selectItemScreenText.text = identificationScreenMessage.ToString();
            foreach (var iconGraphic in itemIcons)
            {
                // Only active icons are updated here. Inactive icons keep their earlier setting
                // until a later pass.
                if (iconGraphic.gameObject.activeSelf)
                {
                    // 식별되지 않은 물품이 맞으면
                    if (iconGraphic.Item != null && iconGraphic.Item.Entity.type == EItemType.Identifiable)
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = true;
                    }
                    else
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = false;
                    }
                }
            }
        }
        else if (inventoryMode == EInventoryMode.Enchant)
        {
            playerAvatar.Inventory.IsPickable = false;

            identificationScreen.gameObject.SetActive(true);

            selectItemScreenText.text = enchantScreenMessage.ToString();
            foreach (var iconGraphic in itemIcons)
            {
                if (iconGraphic.gameObject.activeSelf)
                {
                    if (iconGraphic.Item != null && iconGraphic.Item.Entity.type == EItemType.Charm)
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = true;
                    }
                    else
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = false;
                    }
                }
            }
        }
        else if (inventoryMode == EInventoryMode.MysticPot)
        {
            playerAvatar.Inventory.IsPickable = false;

            identificationScreen.gameObject.SetActive(false);
            
            foreach (var iconGraphic in itemIcons)
            {
                if (iconGraphic.gameObject.activeSelf)
                {
                    if (iconGraphic.Item != null && iconGraphic.Item.Entity.type == EItemType.Charm)
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = true;
                    }
                    else
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = false;
                    }
                }
            }
            
            // MysticPot and TabletMix cover the grid, potion row and sub-bag. Identification and
            // Enchant show the identification screen with a prompt instead.
            inventoryCover.gameObject.SetActive(true);
            potionStorageCover.gameObject.SetActive(true);
            subBagCover.gameObject.SetActive(true);
        }
        else if (inventoryMode == EInventoryMode.TabletMix)
        {
            playerAvatar.Inventory.IsPickable = false;

            identificationScreen.gameObject.SetActive(false);

            foreach (var iconGraphic in itemIcons)
            {
                if (iconGraphic.gameObject.activeSelf)
                {
                    if (iconGraphic.Item != null && iconGraphic.Item.Entity.type == EItemType.StoneTablet)
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = true;
                    }
                    else
                    {
                        cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = false;
                    }
                }
            }

            inventoryCover.gameObject.SetActive(true);
            potionStorageCover.gameObject.SetActive(true);
            subBagCover.gameObject.SetActive(true);
        }
        else
        {
            playerAvatar.Inventory.IsPickable = true;

            identificationScreen.gameObject.SetActive(false);
            // Leaving to None clears the selected image and the mark on every clone, active or
            // not, so no highlight from the previous mode remains.
            foreach (var icon in itemIconMergedDatas)
            {
                icon.icon.DeactivateSeletedImage(true);

                icon.itemIconCanvas.overrideSorting = false;
            }
        }

        // Sub-bag slots can be clicked only in None, MysticPot and TabletMix. Identification and
        // Enchant make them non-interactable because those modes act on grid items only.
        var enableSubbagInteractable = inventoryMode == EInventoryMode.None
                                       || inventoryMode == EInventoryMode.MysticPot
                                       || inventoryMode == EInventoryMode.TabletMix;
        foreach (var subBagIcon in subBagIcons)
        {
            if (subBagIcon)
            {
                subBagIcon.SetInteractable(enableSubbagInteractable);
            }
        }

        if (inventoryMode == EInventoryMode.MysticPot)
        {
            RefreshMysticPotSubBagHighlights();
        }
        else if (inventoryMode == EInventoryMode.TabletMix)
        {
            RefreshTabletMixSubBagHighlights();
        }
        else
        {
            for (int i = 0; i < subBagIcons.Count; i++)
            {
                if (subBagIcons[i])
                {
                    subBagIcons[i].DeactivateSeletedImage(true);
                    if (i < subBagIconCanvases.Count && subBagIconCanvases[i])
                        subBagIconCanvases[i].overrideSorting = false;
                }
            }
        }
    }

    /// <summary>
    /// Marks sub-bag charms the pot would accept: the item must be a Charm without cannotThrow, and
    /// either there is no pot binding, nothing is selected yet, or it matches the first selection's
    /// rarity and is not Legend. For example, with a Rare charm selected only Rare charms stay
    /// marked, and Legend charms are marked only while nothing is selected.
    /// </summary>
    private void RefreshMysticPotSubBagHighlights()
    {
        for (int i = 0; i < subBagIcons.Count; i++)
        {
            var icon = subBagIcons[i];
            if (!icon || !icon.gameObject.activeSelf) continue;

            bool highlight = false;
            if (icon.Inventory != null && icon.Inventory.subBagMatrix.TryGetValue(icon.X, out var data))
            {
                var entity = ItemDatabase.FindItemById(data.entityID);
                if (entity && entity.type == EItemType.Charm && !entity.cannotThrow)
                {
                    if (!MysticPotBinding ||
                        MysticPotBinding.SelectedItems.Count == 0 ||
                        (MysticPotBinding.SelectedItems[0].Entity.rarity == entity.rarity && entity.rarity != EItemRarity.Legend))
                    {
                        highlight = true;
                    }
                }
            }

            if (i < subBagIconCanvases.Count && subBagIconCanvases[i])
                subBagIconCanvases[i].overrideSorting = highlight;
        }
    }

    /// <summary>
    /// In TabletMix every StoneTablet in the sub-bag is marked and all other slots are unmarked.
    /// </summary>
    private void RefreshTabletMixSubBagHighlights()
    {
        for (int i = 0; i < subBagIcons.Count; i++)
        {
            var icon = subBagIcons[i];
            if (!icon || !icon.gameObject.activeSelf) continue;

            bool highlight = false;
            if (icon.Inventory != null && icon.Inventory.subBagMatrix.TryGetValue(icon.X, out var data))
            {
                var entity = ItemDatabase.FindItemById(data.entityID);
                if (entity && entity.type == EItemType.StoneTablet)
                {
                    highlight = true;
                }
            }

            if (i < subBagIconCanvases.Count && subBagIconCanvases[i])
                subBagIconCanvases[i].overrideSorting = highlight;
        }
    }
    
    /// <summary>
    /// Returns null when the position maps to an index outside the created icons, such as a slot
    /// past the current storage.
    /// </summary>
    public UI_NewInventoryIcon GetItemIcon(ItemPosition pos)
    {
        int idx = playerAvatar.Inventory.PosToIdx(pos);
        if (idx < 0 || idx >= itemIcons.Count) return null;
        return itemIcons[idx];
    }

    /// <summary>
    /// Refreshes every active grid icon and resets every level frame by closing, resetting and
    /// updating it, so the grid matches the inventory when the panel opens.
    /// </summary>
    private void Refresh()
    {
        foreach (var itemIcon in itemIcons)
        {
            if (itemIcon.gameObject.activeSelf)
            {
                itemIcon.UpdateIcon();
            }
        }

        foreach (var icon in itemIconMergedDatas)
        {
            icon.inventoryLevelFrame.Close();
            icon.inventoryLevelFrame.ResetFrame();
            icon.inventoryLevelFrame.UpdateFrame();
        }
    }

    /// <summary>
    /// The sync handlers share one pattern: they ignore the operation and the passed value, read
    /// the current matrix entry (with a default when missing), check the position against the
    /// cached arrays using column 0's length as the height, skip slots past storage, and then
    /// update that icon.
    /// </summary>
    private void HandleSlotMultiplyLevelChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key,
        int item)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        var level = 0;
        if (playerAvatar.Inventory.multiplyLevelMatrix.TryGetValue(key, out int foundLevel))
        {
            level = foundLevel;
        }

        if (key.x >= 0 && key.y >= 0
                       && key.x < cachedItemIcons.Length && key.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[key.x][key.y] == null) return;
            cachedItemIcons[key.x][key.y].SetMultiplyLevel(level);
        }
    }

    private void HandleSlotLevelChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key, int item)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        var level = 0;
        if (playerAvatar.Inventory.levelMatrix.TryGetValue(key, out int foundLevel))
        {
            level = foundLevel;
        }

        if (key.x >= 0 && key.y >= 0
                       && key.x < cachedItemIcons.Length && key.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[key.x][key.y] == null) return;
            cachedItemIcons[key.x][key.y].SetLevel(level);
        }
    }

    /// <summary>
    /// A missing max-level entry is applied as -1, unlike the other matrices which default to 0.
    /// </summary>
    private void HandleSlotMaxLevelChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key, int item)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        var level = -1;
        if (playerAvatar.Inventory.maxLevelMatrix.TryGetValue(key, out int foundLevel))
        {
            level = foundLevel;
        }

        if (key.x >= 0 && key.y >= 0
                       && key.x < cachedItemIcons.Length && key.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[key.x][key.y] == null) return;
            cachedItemIcons[key.x][key.y].SetMaxLevel(level);
        }
    }

    /// <summary>
    /// A value of 0 or less frees the slot's chain and any positive value ties it up.
    /// </summary>
    private void HandleSlotDisableChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key, int item)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        var stack = 0;
        if (playerAvatar.Inventory.disableMatrix.TryGetValue(key, out int foundStack))
        {
            stack = foundStack;
        }

        if (key.x >= 0 && key.y >= 0
                       && key.x < cachedItemIcons.Length && key.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[key.x][key.y] == null) return;
            if (stack <= 0)
            {
                cachedItemIcons[key.x][key.y].ChainFree();
            }
            else
            {
                cachedItemIcons[key.x][key.y].ChainTiedUp();
            }
        }
    }

    /// <summary>
    /// The icon is refreshed first and then shows the ignore-criteria look when the value is 1 or
    /// more.
    /// </summary>
    private void HandleSlotCriteriaChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key,
        int item)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        var stack = 0;
        if (playerAvatar.Inventory.ignoreCriteriaMatrix.TryGetValue(key, out int foundStack))
        {
            stack = foundStack;
        }

        if (key.x >= 0 && key.y >= 0
                       && key.x < cachedItemIcons.Length && key.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[key.x][key.y] == null) return;
            cachedItemIcons[key.x][key.y].UpdateIcon();
            cachedItemIcons[key.x][key.y].SetIgnoreCriteriaVisual(stack >= 1);
        }
    }

    /// <summary>
    /// Sizes the grid zone and scroll content. The width is both paddings plus w cells plus w-1
    /// gaps, for example 21 + 21 + 6×38 + 5×2 = 280 for six columns. The sub-bag area takes
    /// ceil(slots/6) rows of 36 units plus 26, so 8 slots give 2 rows and 98 units. The grid is
    /// shifted up by half of that and, when the potion row is present, down by 18.5 more.
    /// </summary>
    private void UpdateInventorySize(int w, int h, int potionStorage, int subBagStorage)
    {
        float width = paddingBottomLeft.x + paddingTopRight.x
                                          + w * cellSize.x
                                          + spacing.x * (w - 1);
        float height = paddingBottomLeft.y + paddingTopRight.y
                                           + h * cellSize.y
                                           + spacing.y * (h - 1);
        inventoryZone.sizeDelta = new Vector2(width, height);

        if (subBagStorage > 0 && potionStorage > 0)
        {
            var gridCount = Mathf.CeilToInt(subBagStorage / 6f);
            // With both areas present and 8 sub-bag slots: tempHeight = 98, the grid sits at -18.5
            // + 49 = 30.5, and the scroll content is the grid height plus 98 plus 37 for the
            // potion row.
            var tempHeight = 1 + gridCount * 36 + 25;
            // 그리드 시작 위치
            float antiHeight = -18.5f;
            // 그리드 시작 위치 + 보조 가방 영역 길이의 절반
            float anchoredHeight = antiHeight + tempHeight / 2f;

            inventoryZone.anchoredPosition = new Vector2(0, anchoredHeight);
            inventoryScrollParent.sizeDelta = new Vector2(inventoryScrollParent.sizeDelta.x, height + tempHeight + 37);
            inventoryScrollParent.anchoredPosition = new Vector2(0, 0);
        }
        else if (subBagStorage > 0)
        {
            var gridCount = Mathf.CeilToInt(subBagStorage / 6f);
            var tempHeight = 1 + gridCount * 36 + 25;

            // 보조 가방 영역 길이의 절반
            float anchoredHeight = tempHeight / 2f;


            inventoryZone.anchoredPosition = new Vector2(0, anchoredHeight);
            inventoryScrollParent.sizeDelta = new Vector2(inventoryScrollParent.sizeDelta.x, height + tempHeight);
            inventoryScrollParent.anchoredPosition = new Vector2(0, 0);
        }
        else if (potionStorage > 0)
        {
            // 그리드 시작 위치
            float antiHeight = -18.5f;

            inventoryZone.anchoredPosition = new Vector2(0, antiHeight);
            inventoryScrollParent.sizeDelta = new Vector2(inventoryScrollParent.sizeDelta.x, height + 37);
            inventoryScrollParent.anchoredPosition = new Vector2(0, 0);
        }
        else
        {
            inventoryZone.anchoredPosition = new Vector2(0, 0);
            inventoryScrollParent.sizeDelta = new Vector2(inventoryScrollParent.sizeDelta.x, height);
            inventoryScrollParent.anchoredPosition = new Vector2(0, 0);
        }
    }

    /// <summary>
    /// A storage change rebuilds every grid icon from nothing, using the height the inventory
    /// reports for the new storage, and then resizes the zone.
    /// </summary>
    private void OnInventoryStorageChanged(int oldStorage, int newStorage)
    {
        CreateItemIcons(playerAvatar.Inventory.Width, playerAvatar.Inventory.GetHeight(newStorage), newStorage);

        UpdateInventorySize(playerAvatar.Inventory.Width, playerAvatar.Inventory.GetHeight(newStorage), playerAvatar.Inventory.numberOfPotionStorage, playerAvatar.Inventory.numberOfSubBagStorage);
    }

    private void HandleInventoryClear()
    {
        foreach (var icon in itemIcons)
        {
            icon.ResetIconAnimation();
        }
    }

    /// <summary>
    /// Turns the selected look of an item found by instance ID on or off, checking the grid first
    /// and the sub-bag second, and returns when the item is in neither. In MysticPot mode it also
    /// plays the select sound, updates the grid and sub-bag marks to the first selection's rarity,
    /// and hides the icon once anything is selected.
    /// </summary>
    public void ActivateSelectedItem(int instanceID, bool result)
    {
        int idx = -1;
        UI_SubBagIcon subBagIcon = null;

        var foundItem = playerAvatar.Inventory.FindItemByInstanceID(instanceID);
        if (foundItem != null)
        {
            idx = playerAvatar.Inventory.PosToIdx(foundItem.Position);
            // An index past the created icons returns without changing anything.
            if (idx >= itemIcons.Count) return;
            if (result)
            {
                itemIcons[idx].ActivateSeletedImage();
            }
            else
            {
                itemIcons[idx].DeactivateSeletedImage(false);
            }
        }
        else if (playerAvatar.Inventory.TryGetSubBagItemByInstanceID(instanceID, out var subBagX, out var meta))
        {
            if (subBagX < 0 || subBagX >= subBagIcons.Count)
            {
                return;
            }

            subBagIcon = subBagIcons[subBagX];

            if (!subBagIcon)
            {
                return;
            }

            if (result)
            {
                subBagIcon.ActivateSeletedImage();
            }
            else
            {
                subBagIcon.DeactivateSeletedImage(false);
            }
        }
        else
        {
            return;
        }


        if (inventoryMode == EInventoryMode.MysticPot)
        {
            if (mysticPotItemSelectSoundEvent)
            {
                mysticPotItemSelectSoundEvent.Play();
            }

            foreach (var iconGraphic in itemIcons)
            {
                if (iconGraphic.gameObject.activeSelf)
                {
                    // Same acceptance rule as RefreshMysticPotSubBagHighlights: a throwable Charm
                    // that matches the first selected rarity and is not Legend, or any throwable
                    // Charm while nothing is selected.
                    if (iconGraphic.Item != null
                        && iconGraphic.Item.Entity.type == EItemType.Charm
                        && !iconGraphic.Item.Entity.cannotThrow)
                    {
                        // 0개 선택시 : 등급 무시
                        if ((MysticPotBinding.SelectedItems.Count == 0)
                            // 1개 선택시 : 등급 확인
                            || (MysticPotBinding.SelectedItems[0].Entity.rarity == iconGraphic.Item.Entity.rarity && iconGraphic.Item.Entity.rarity != EItemRarity.Legend))
                        {
                            cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = true;
                            continue;
                        }
                    }

                    cachedItemIconCanvases[iconGraphic.X][iconGraphic.Y].overrideSorting = false;
                }
            }

            RefreshMysticPotSubBagHighlights();

            if (MysticPotBinding.SelectedItems.Count > 0)
            {
                // idx stays -1 when the item came from the sub-bag, so only the icon that was
                // actually found is hidden.
                if (idx >= 0)
                {
                    itemIcons[idx].Showing = false;
                }

                if (subBagIcon)
                {
                    subBagIcon.Showing = false;
                }
            }
        }
    }

    /// <summary>
    /// Rows 0 to 99 are grid slots and row 100 is the potion row. A new grid item gets a red dot
    /// and the add animation, but not when its icon is the one currently focused, and inactive
    /// icons skip the animation.
    /// </summary>
    private void HandleItemAdded(NewItemOwnInstance item)
    {
        if (item.YIdx >= 0 && item.YIdx < 100)
        {
            if (cachedItemIcons == null)
            {
                return;
            }

            if (EventSystem.current && EventSystem.current.currentSelectedGameObject
                && cachedItemIcons[item.XIdx][item.YIdx].gameObject == EventSystem.current.currentSelectedGameObject)
            {
                return;
            }

            if (item.XIdx >= 0 && item.YIdx >= 0
                               && item.XIdx < cachedItemIcons.Length && item.YIdx < cachedItemIcons[0].Length)
            {
                if (cachedItemIcons[item.XIdx][item.YIdx] == null) return;
                cachedItemReddots[item.XIdx][item.YIdx].SetActive(true);
                
                // 비활성 상태에서는 애니메이션을 생략
                if (cachedItemIcons[item.XIdx][item.YIdx].gameObject.activeInHierarchy)
                {
                    cachedItemIcons[item.XIdx][item.YIdx].AddAnimation();
                }
            }
        }
        else if (item.YIdx == 100)
        {
            potionIcons[item.XIdx].AddAnimation();
        }
    }

    /// <summary>
    /// Refreshes the changed slot's icon. An emptied grid slot loses its mark and red dot, and in
    /// Identification mode a newly arrived Identifiable item is marked. If the changed icon has
    /// focus, OnItemSelected runs again so its tooltip shows the new item.
    /// </summary>
    private void OnItemUpdated(NewItemOwnInstance item, ItemPosition pos)
    {
        if (pos.y >= 0 && pos.y < 100)
        {
            var idx = playerAvatar.Inventory.PosToIdx(pos);
            if (idx >= itemIcons.Count) return;
            itemIcons[idx].UpdateIcon();

            if (item == null)
            {
                cachedItemIconCanvases[(int)pos.x][(int)pos.y].overrideSorting = false;
                cachedItemReddots[(int)pos.x][(int)pos.y].SetActive(false);
            }
            else
            {
                // 식별되지 않은 물품이 맞으면
                if (inventoryMode == EInventoryMode.Identification && item.Entity.type == EItemType.Identifiable)
                {
                    cachedItemIconCanvases[(int)pos.x][(int)pos.y].overrideSorting = true;
                }
            }
            
            if (EventSystem.current.currentSelectedGameObject == itemIcons[idx].gameObject)
            {
                OnItemSelected(itemIcons[idx]);
            }
        }
        else if (pos.y == 100)
        {
            potionIcons[(int)pos.x].UpdateIcon();
            if (EventSystem.current.currentSelectedGameObject == potionIcons[(int)pos.x].gameObject)
            {
                OnItemSelected(potionIcons[(int)pos.x]);
            }
        }
    }

    /// <summary>
    /// Only grid rows inside the cached arrays have red dots. Potion rows and positions outside the
    /// grid are ignored.
    /// </summary>
    private void OnItemRemoved(ItemPosition pos)
    {
        if (pos.y < 100
            && pos.x >= 0 && pos.y >= 0
            && pos.x < cachedItemReddots.Length && pos.y < cachedItemReddots[0].Length)
        {
            var go = cachedItemReddots[pos.x][pos.y];
            if (go != null)
            {
                go.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Rotation is always requested through the inventory's click action at the icon's slot. For a
    /// tablet that DungeonManager reports as not rotatable, the error sound plays as well.
    /// </summary>
    private void OnTabletRotate(UI_NewInventoryIcon icon)
    {
        if (icon.Item == null) return;

        if(icon.Item.Entity.type == EItemType.StoneTablet)
        {
            // 돌을 회전시킬 수 없을 때
            var tablet = icon.Item.StoneTablet;
            if (tablet && !DungeonManager.IsTabletRotatable(tablet))
            {
                if (tabletStoneRotateErrorSoundEvent)
                {
                    tabletStoneRotateErrorSoundEvent.Play();
                }
            }
        }

        icon.Inventory.DoClickAction(new ItemPosition(icon.X, icon.Y));
    }

    /// <summary>
    /// Handles a click on a sub-bag slot by the first thing the controller picker holds: a
    /// temporary item, a replenishment, a reward, a picked-up grid item, or another sub-bag slot.
    /// With nothing held, the current mode decides: selecting for the pot, adding to the tablet
    /// mix, or picking the slot up in None.
    /// </summary>
    private void OnSubBagItemClicked(PointerEventData.InputButton button, UI_SubBagIcon icon)
    {
        Debug.Log($"OnSubBagItemClicked {button} {icon.name}");

        var currentLeftDragging = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentDraggable;
        if (currentLeftDragging)
        {
            if (currentLeftDragging.Inventory.subBagMatrix.TryGetValue(icon.X, out var data))
            {
                var entity = ItemDatabase.FindItemById(currentLeftDragging.EntityID);
                // Entities that cannot be found count as unstackable. A drop on an occupied slot
                // is refused when the items differ, the type does not stack, or a limited
                // inventory would go over the maximum. For example, 3 held plus 3 in a slot with a
                // maximum of 5 gives 6, so it is refused. An empty slot skips this check.
                var maxStackSize = entity ? ItemDatabase.MaxStackCount(entity.type) : (sbyte)1;

                // 다른 아이템이면        또는 스택 가능한 아이템이 아님          또는 합치고 최대 구매수를 넘을 경우
                if (data.entityID != currentLeftDragging.EntityID || maxStackSize <= 1 ||
                    currentLeftDragging.Inventory.UnlimitedStackCount == false && ((data.quantity + currentLeftDragging.Quantity) > maxStackSize))
                {
                    UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, false);
                    return;
                }
            }

            currentLeftDragging.Inventory.CmdTempStorageToSubBag(
                currentLeftDragging.InstanceID,
                icon.X);
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
            return;
        }

        // 보충 아이템을 보조 가방에 내려놓는 상황
        var currentBagIconBox = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentReplenishment;
        if (currentBagIconBox)
        {
            if (UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
            {
                UIManager.Instance.GetElement<UI_ShopPanel>().BuyReplenishmentItemToSubBag(
                    currentBagIconBox.Shop,
                    currentBagIconBox.ReplenishmentIdx,
                    icon.X);
            }

            // The held replenishment is cleared whether or not the shop was open to buy it.
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickReplenishment(null);
        }
        // 이치 드랍 보상이 선택된 상황
        else
        {
            var currentSelectedStone = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward;
            if (currentSelectedStone)
            {
                // Rewards are placed only with the left button. Any other button keeps holding the
                // reward.
                if (button == PointerEventData.InputButton.Left)
                {
                    var itemPickerHolder = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
                    if (itemPickerHolder && itemPickerHolder.IsOpened)
                    {
                        itemPickerHolder.AcquireSephiriteRewardToSubBag(
                            currentSelectedStone,
                            icon.X);
                    }

                    UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
                }

                return;
            }

            // 보조 가방에
            var currenItemPicked = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp;
            if (currenItemPicked)
            {
                var doSubBagSwap = false;
                if (button == PointerEventData.InputButton.Left)
                {
                    if (currenItemPicked.Inventory == icon.Inventory)
                    {
                        if (currenItemPicked.Item != null)
                        {
                            // Destructible items and items flagged cannotStoreInSubBag are refused
                            // with a message. In those cases doSubBagSwap stays false when the
                            // picker is cleared.
                            if (GridInventory.IsDestructibleItem(currenItemPicked.Item.InstanceID))
                            {
                                UIManager.Instance.GetElement<UI_SystemMessage>().Open(trainingItemSubBagMessage.ToString(), 2f, false);
                            }
                            else if (currenItemPicked.Item.Entity && currenItemPicked.Item.Entity.cannotStoreInSubBag)
                            {
                                UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotStoreInSubBagMessage.ToString(), 2f, false);
                            }
                            else
                            {
                                icon.Inventory.CmdSwapSubBagAndInventory(new ItemPosition(currenItemPicked.X, currenItemPicked.Y), icon.X);

                                doSubBagSwap = true;
                            }
                        }
                    }
                    else
                    {
                        // 상점으로부터 가져옴
                        var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
                        // An item held from the shop is bought straight into this sub-bag slot.
                        // Items from other inventories are only released.
                        if (shopPanel.IsOpened && currenItemPicked.Inventory == shopPanel.Shop)
                        {
                            shopPanel.BuyFromShopToSubBag(currenItemPicked.X, currenItemPicked.Y, icon.X);
                        }
                    }
                }

                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemIcon(null, doSubBagSwap);
            }
            else
            {
                // 보조 가방간 드래그 앤 드랍
                var currentDragSubBagdraggable = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSubBag;
                if (currentDragSubBagdraggable)
                {
                    var doSubBagSwap = false;
                    // 보조가방에서 가져왔다가 다시 내려 놓음
                    if (button == PointerEventData.InputButton.Left)
                    {
                        if (currentDragSubBagdraggable.Inventory == icon.Inventory)
                        {
                            // Dropping a slot back on itself sends no swap command but still
                            // counts as handled.
                            if (currentDragSubBagdraggable.X != icon.X)
                            {
                                currentDragSubBagdraggable.Inventory.CmdSwapSubBag(currentDragSubBagdraggable.X, icon.X);
                            }

                            doSubBagSwap = true;
                        }
                    }

                    UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSubBagIcon(null, doSubBagSwap);
                }
                else
                {
                    if (icon.Inventory && icon.Inventory.subBagMatrix.TryGetValue(icon.X, out var item))
                    {
                        var entity = ItemDatabase.FindItemById(item.entityID);

                        if (inventoryMode == EInventoryMode.Enchant)
                        {
                            // 부적 강화 처리는 보조 가방이 아닌 곳에서만 
                        }
                        else if (inventoryMode == EInventoryMode.Identification)
                        {
                            // 미감정 처리는 보조 가방이 아닌 곳에서만 
                        }
                        else if (inventoryMode == EInventoryMode.MysticPot)
                        {
                            // 보조 가방에 꺼낸 아이템을 항아리에 넣을 수 있는 상황.
                            if (!MysticPotBinding)
                            {
                                // The pot binding is gone, so the mode is left instead of
                                // selecting into nothing.
                                SetInventoryMode(EInventoryMode.None);
                                MysticPotBinding = null;
                                return;
                            }

                            if (entity && entity.type == EItemType.Charm && !entity.cannotThrow
                                && ((MysticPotBinding.SelectedItems.Count == 0)
                                    || (MysticPotBinding.SelectedItems[0].Entity.rarity == entity.rarity && entity.rarity != EItemRarity.Legend)))
                            {
                                // Sub-bag items have no grid instance, so an instance is built
                                // from the slot's metadata with the slot index as x for the pot's
                                // selection.
                                MysticPotBinding.SetSelectedItem(
                                    new NewItemOwnInstance(
                                        item.instanceID,
                                        item.entityID,
                                        icon.X,
                                        -2,
                                        item.quantity));
                            }
                        }
                        else if (inventoryMode == EInventoryMode.TabletMix)
                        {
                            if (button == PointerEventData.InputButton.Left)
                            {
                                var tabletMixPanel = UIManager.Instance.GetElement<UI_TabletMixPanel>();
                                if (tabletMixPanel.IsOpened)
                                {
                                    // Sub-bag items are added to the mix with rotation 0, while
                                    // grid items pass their icon's rotation.
                                    tabletMixPanel.AddItemToMix(item, 0);
                                }
                            }
                        }
                        else
                        {
                            if (button == PointerEventData.InputButton.Left)
                            {
                                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSubBagIcon(icon, true);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles a click on a grid or potion slot by the first thing the controller picker holds: a
    /// sub-bag slot, a temporary item, a replenishment, a picked-up item, a box item or a reward.
    /// With nothing held, the current mode decides what the click does to the clicked item. Clicks
    /// are ignored once the engrave fill is past 0.45, so releasing a near-complete hold does not
    /// also click.
    /// </summary>
    private void OnItemClicked(PointerEventData.InputButton button, UI_NewInventoryIcon icon)
    {
        UnityEngine.Debug.Log($"OnItemClicked {button} {icon.name}");

        if (engravingInputTimer.Ratio > 0.45f)
        {
            UnityEngine.Debug.Log("Engraving Input is too long. ignored.");
            return;
        }

        // CurrentSubBag 보조가방이 선택됨
        var currentSubBag = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSubBag;
        if (currentSubBag)
        {
            // A sub-bag to grid swap needs the left button, the same inventory, an occupied
            // sub-bag slot and an entity that can be found. In every case the held sub-bag slot is
            // released afterwards.
            if (currentSubBag.Inventory == icon.Inventory
                && currentSubBag.Inventory.subBagMatrix.TryGetValue(currentSubBag.X, out var data)
                && ItemDatabase.FindItemById(data.entityID)
                && button == PointerEventData.InputButton.Left)
            {
                var item = icon.Inventory.FindItem(icon.X, icon.Y);
                if (item != null && GridInventory.IsDestructibleItem(item.InstanceID))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(trainingItemSubBagMessage.ToString(), 2f, false);
                }
                else if (item != null && item.Entity && item.Entity.cannotStoreInSubBag)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotStoreInSubBagMessage.ToString(), 2f, false);
                }
                else
                {
                    icon.Inventory.CmdSwapSubBagAndInventory(new ItemPosition(icon.X, icon.Y), currentSubBag.X);
                }
            }

            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSubBagIcon(null, true);
            return;
        }

        var currentLeftDragging = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentDraggable;
        if (currentLeftDragging)
        {
            var r = currentLeftDragging.Inventory.FindItem(new ItemPosition(icon.X, icon.Y));
            if (r != null)
            {
                var entity = ItemDatabase.FindItemById(currentLeftDragging.EntityID);
                var maxStackSize = entity ? ItemDatabase.MaxStackCount(entity.type) : (sbyte)1;

                // 다른 아이템이면        또는 스택 가능한 아이템이 아님          또는 합치고 최대 구매수를 넘을 경우
                if (r.EntityID != currentLeftDragging.EntityID || maxStackSize <= 1 ||
                    currentLeftDragging.Inventory.UnlimitedStackCount == false && ((r.Quantity + currentLeftDragging.Quantity) > maxStackSize))
                {
                    UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, false);
                    return;
                }
            }

            // Unique charms have two placement rules. Without a unique pair allowance, a second
            // copy of the same unique charm is refused. A charm is also refused if any unique item
            // connected to it is already present. Both refusals name the item and release the held
            // item.
            var entityOnHand = ItemDatabase.FindItemById(currentLeftDragging.EntityID);
            if (entityOnHand.type == EItemType.Charm && entityOnHand.resourcePrefab &&
                entityOnHand.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm) && charm.isUniqueEffect)
            {
                // 1. 유일 부적인데 페어가 없고 이미 같은 유일 부적을 가지고 있음
                if (currentLeftDragging.Inventory.uniquePairCount <= 0)
                {
                    if (currentLeftDragging.Inventory.HasItem(entityOnHand, out var x, out var y, out var rotation))
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(dropUniqueItemMessage.ToString(), "ITEMNAME", entityOnHand.Name, true), 2f, false);
                        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
                        return;
                    }
                }

                // 2. 연결된 유일 부적을 이미 가지고 있음
                if (charm.connectedUniqueItems.Count > 0)
                {
                    bool pairExists = false;
                    foreach (var pair in charm.connectedUniqueItems)
                    {
                        if (currentLeftDragging.Inventory.HasItem(pair, out var x, out var y, out var rotation))
                        {
                            pairExists = true;
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(dropConnectedUniqueItemMessage.ToString(), "ITEMNAME", pair.Name, true), 2f, false);
                            break;
                        }
                    }

                    if (pairExists)
                    {
                        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
                        return;
                    }
                }
            }

            // The held item is placed at the clicked slot with the rotation it currently has.
            currentLeftDragging.Inventory.CmdTempStorageToInventory(
                currentLeftDragging.InstanceID,
                icon.X,
                icon.Y,
                currentLeftDragging.Rotation);
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
            return;
        }
        
        // 보충 아이템을 내려놓는 상황
        var currentBagIconBox = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentReplenishment;
        if (currentBagIconBox)
        {
            if (UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
            {
                UIManager.Instance.GetElement<UI_ShopPanel>().BuyReplenishmentItem(
                    currentBagIconBox.Shop,
                    currentBagIconBox.ReplenishmentIdx,
                    icon.X,
                    icon.Y);
            }

            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickReplenishment(null);
            return;
        }

        var currentPickedUp = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp;
        // 인벤토리의 아이템을 뽑아 든 상태 (그리드간 드래그 앤 드롭, 상점에서 구입 시)
        if (currentPickedUp)
        {
            var doSwap = false;
            // 그리드간 드래그 앤 드롭
            if (button == PointerEventData.InputButton.Left)
            {
                // 인벤토리 내부의 아이템
                if (currentPickedUp.Inventory == icon.Inventory)
                {
                    // The swap happens inside the player's own inventory, and OnItemSelected then
                    // shows the tooltip for what now sits in the clicked slot.
                    playerAvatar.Inventory.Swap(icon.X, icon.Y, currentPickedUp.X, currentPickedUp.Y);
                    OnItemSelected(icon);
                    doSwap = true;
                }
                else
                {
                    // 상점으로부터 가져옴
                    var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
                    if (shopPanel.IsOpened && currentPickedUp.Inventory == shopPanel.Shop)
                    {
                        shopPanel.BuyFromShop(currentPickedUp.X, currentPickedUp.Y, icon.X, icon.Y);
                    }
                }

                Debug.Log("Icon Swapped (Click and Click)");
            }

            // The held item is released in every case. doSwap is true only after a swap inside the
            // same inventory.
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemIcon(null, doSwap);
            return;
        }

        // 상자 아이템 선택
        var currentItemBoxSelected = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentItemBoxIcon;
        if (currentItemBoxSelected)
        {
            if (button == PointerEventData.InputButton.Left)
            {
                var itemBoxHolder = UIManager.Instance.GetElement<UI_ItemBoxPanel>();
                if (itemBoxHolder && itemBoxHolder.IsOpened)
                {
                    itemBoxHolder.TryAcquireItem(
                        currentItemBoxSelected.Item.entityID,
                        new ItemPosition(icon.X, icon.Y),
                        true);
                }

                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemBoxIcon(null, false);
            }

            return;
        }

        // 이치 드래그 앤 드랍
        var currentSelectedStone = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward;
        if (currentSelectedStone)
        {
            if (button == PointerEventData.InputButton.Left)
            {
                var itemPickerHolder = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
                if (itemPickerHolder && itemPickerHolder.IsOpened)
                {
                    // A reward is refused on an occupied slot with a message. On the potion row (y
                    // >= 100) only Potion rewards are accepted, and other rewards are released
                    // without being placed.
                    if (playerAvatar && playerAvatar.Inventory.inventoryMatrix.TryGetValue(new ItemPosition(icon.X, icon.Y), out var item) && item != null)
                    {
                        itemPickerHolder.PrintInventorySlotAlreadyFullMsg();
                    }
                    else
                    {
                        if (icon.Y >= 100)
                        {
                            var entity = ItemDatabase.FindItemById(currentSelectedStone.reward.entityID);
                            if (entity.type == EItemType.Potion)
                            {
                                itemPickerHolder.AcquireSephiriteRewardByUIElement(
                                    currentSelectedStone,
                                    new ItemPosition(icon.X, icon.Y),
                                    false);
                            }
                        }
                        else
                        {
                            itemPickerHolder.AcquireSephiriteRewardByUIElement(
                                currentSelectedStone,
                                new ItemPosition(icon.X, icon.Y),
                                false);
                        }
                    }
                }

                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
            }

            return;
        }

        if (icon.Item != null)
        {
            // Enchant accepts charms whose maxLevel is above 0. The current level comes from the
            // global "Enchant" stat, and a value that cannot be read counts as enchantable. For
            // example, with maxLevel 3 a level of 2 asks for confirmation and a level of 3 shows
            // the max-level message.
            if (inventoryMode == EInventoryMode.Enchant)
            {
                if (icon.Item.Entity.type == EItemType.Charm)
                {
                    if (icon.Item.Charm.maxLevel > 0)
                    {
                        // 강화 수치를 읽을 수 없거나 최대 레벨보다 낮음
                        if (!int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(
                                    icon.Item.InstanceID,
                                    "Enchant"),
                                out int enchantLevel) || icon.Item.Charm.maxLevel > enchantLevel)
                        {
                            // The binding and potion ID are copied now so the confirm callback
                            // uses the source chosen at click time, even if the fields change
                            // while the message box is open.
                            var savedEnchantBinding = EnchantBinding;
                            var savedEnchantPotionEntityID = EnchantPotionEntityID;

                            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
                                Loc.Convert(enchangConfirmMessage.ToString(), "ITEMNAME",
                                    icon.Item.Entity.Name, true),
                                () =>
                                {
                                    if (itemEnchantSoundEvent)
                                    {
                                        itemEnchantSoundEvent.Play();
                                    }

                                    Debug.Log("부적 레벨 1 증가 : " + icon.Item);
                                    playerAvatar.Inventory.Enchant(icon.Item.Position);
                                    icon.UpdateIcon();

                                    // A potion source takes priority. One of that potion, found
                                    // anywhere by HasItem, is used up and the mode ends. Otherwise
                                    // the altar is used, and the mode ends only if Use returns
                                    // true.
                                    if (savedEnchantPotionEntityID != -1)
                                    {
                                        var potionEntity =
                                            ItemDatabase.FindItemById(savedEnchantPotionEntityID);
                                        if (potionEntity && potionEntity.type == EItemType.Potion
                                                         && playerAvatar.Inventory.HasItem(
                                                             potionEntity, out var x, out var y,
                                                             out var r))
                                        {
                                            playerAvatar.Inventory.DecreaseItemQuantity(x, y, 1);
                                            playerAvatar.ReceivePotionDrinkEvent(null);
                                            SetInventoryMode(EInventoryMode.None);
                                            EnchantPotionEntityID = -1;
                                        }
                                    }
                                    else if (savedEnchantBinding && savedEnchantBinding.Use())
                                    {
                                        savedEnchantBinding = null;
                                        SetInventoryMode(EInventoryMode.None);
                                        EnchantBinding = null;
                                    }

                                }, null, false);
                        }
                        else if (icon.Item.Charm.maxLevel <= enchantLevel)
                        {
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(
                                cantEnchantLevelMaxString.ToString(), 2.75f, false);
                        }
                    }
                    else
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(
                            cantEnchantLevelZeroString.ToString(),
                            2.75f, false);
                    }
                }
            }
            else if (inventoryMode == EInventoryMode.Identification)
            {
                if (icon.Item.Entity.type == EItemType.Identifiable)
                {
                    // Only Identifiable items react. Other clicks in this mode do nothing.
                    icon.Inventory.DoClickAction(new ItemPosition(icon.X, icon.Y));
                }
            }
            else if (inventoryMode == EInventoryMode.MysticPot)
            {
                // Without a pot binding the mode is left. Otherwise the clicked charm is selected
                // only under the same rarity rule used for the marks.
                if (!MysticPotBinding)
                {
                    SetInventoryMode(EInventoryMode.None);
                    MysticPotBinding = null;
                    return;
                }

                if (icon.Item.Entity.type == EItemType.Charm && !icon.Item.Entity.cannotThrow
                    // 0개 선택시 : 등급 무시
                    && ((MysticPotBinding.SelectedItems.Count == 0)
                        // 1개 선택시 : 등급 확인
                        || (MysticPotBinding.SelectedItems[0].Entity.rarity == icon.Item.Entity.rarity && icon.Item.Entity.rarity != EItemRarity.Legend))
                   )
                {
                    MysticPotBinding.SetSelectedItem(icon.Item);
                }
            }
            else
            {
                // Outside Enchant, Identification and MysticPot, the left button adds a tablet-mix
                // item or picks the item up, and the right button sells it when the shop is open
                // or rotates it otherwise.
                if (button == PointerEventData.InputButton.Left)
                {
                    if (icon.Item != null)
                    {
                        if (inventoryMode == EInventoryMode.TabletMix)
                        {
                            var tabletMixPanel = UIManager.Instance.GetElement<UI_TabletMixPanel>();
                            if (tabletMixPanel.IsOpened)
                            {
                                var instanceID = icon.Item.InstanceID;
                                var rotation = icon.rotation;
                                tabletMixPanel.AddItemToMix(new ItemMetadata(instanceID, icon.Item.EntityID, icon.Item.Quantity), rotation);
                            }
                        }
                        else
                        {
                            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemIcon(icon, true);
                        }
                    }
                }
                else if (button == PointerEventData.InputButton.Right)
                {
                    // 상점에 아이템 판매, 그 외에는 회전
                    if (UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
                    {
                        UIManager.Instance.GetElement<UI_ShopPanel>().SellToShop(icon.X, icon.Y);
                    }
                    else
                    {
                        // 태블릿 돌림
                        OnTabletRotate(icon);
                    }
                }
            }
        }

        // Identification mode ends by itself once no Identifiable items are left in the inventory.
        if (inventoryMode == EInventoryMode.Identification)
        {
            if (!playerAvatar.Inventory.HasAnyItemOfType(EItemType.Identifiable))
            {
                SetInventoryMode(EInventoryMode.None);
            }
        }
    }

    

    /// <summary>
    /// Marks every slot within the current storage where the charm's criteria would be met, using
    /// the prefab's Charm_Basic and no placed item. Nothing is marked for non-charm items, charms
    /// without criteria, or before the grid exists.
    /// </summary>
    public void ShowPositionGuide(ItemEntity item)
    {
        if (cachedStoneTabletFrames == null)
        {
            return;
        }

        if (item.type == EItemType.Charm && item.resourcePrefab)
        {
            Charm_Basic charm = item.resourcePrefab.GetComponent<Charm_Basic>();
            if (!charm || charm.criteria == null) return;
            for (sbyte x = 0; x < cachedStoneTabletFrames.Length; x++)
            {
                for (sbyte y = 0; y < cachedStoneTabletFrames[0].Length; y++)
                {
                    if (cachedStoneTabletFrames[x][y] == null) continue;
                    if (playerAvatar.Inventory.PosToIdx(x, y) < playerAvatar.Inventory.CurrentInventoryStorage
                        && charm.criteria.IsActivePosition(null, playerAvatar.Inventory, new ItemPosition(x, y)))
                    {
                        cachedStoneTabletFrames[x][y].SetActivePlaced(item.Icon, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the placement marks on every clone.
    /// </summary>
    public void HidePositionGuide()
    {
        foreach (var icon in itemIconMergedDatas)
        {
            icon.stoneTabletFrame.SetActivePlaced(null, false);
        }
    }

    public void OnItemSelected(UI_NewInventoryIcon icon)
    {
        // -1 means the tablet preview uses the icon's own rotation.
        OnItemSelected(icon, -1);
    }

    /// <summary>
    /// Clears the slot's red dot and every frame mark, then opens the tooltip for the item type and
    /// draws the type's grid hints: positions and dependencies for charms, and affected slots for
    /// tablets. rotation previews a tablet at another orientation without changing it.
    /// </summary>
    public void OnItemSelected(UI_NewInventoryIcon icon, int rotation)
    {
        if (icon.Y >= 0 && icon.Y < 100)
        {
            cachedItemReddots[icon.X][icon.Y].SetActive(false);
        }

        foreach (var cachedFrame in itemIconMergedDatas)
        {
            cachedFrame.inventoryLevelFrame.Close();
            cachedFrame.stoneTabletFrame.LVUpSetActive(false);
            cachedFrame.stoneTabletFrame.LVDownSetActive(false);
            cachedFrame.stoneTabletFrame.SetActivePlaced(null, false);
            cachedFrame.stoneTabletFrame.SetActiveCharm(false);
            cachedFrame.dependencyFrame.gameObject.SetActive(false);
        }

        if (icon.Item != null)
        {
            var item = icon.Item.Entity;
            switch (item.type)
            {
                case EItemType.Charm:
                    {
                        UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform,
                            icon.rectTransform.sizeDelta * 0.5f, icon.Item);
                        // The tooltip is moved under TooltipsParent after opening, so an override
                        // set by another panel places it there.
                        UIManager.Instance.GetElement<UI_CharmTooltip>().AttachToUITarget(TooltipsParent);
                        if (!setEffectPanel.gameObject.activeSelf)
                        {
                            UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateCategorySet(false);
                        }

                        var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
                        if (shopPanel.IsOpened)
                        {
                            // The sell price depends on both the shop's and the buyer's
                            // Negotiation stat. "{0:D}" prints it as a plain integer without
                            // separators.
                            var price = ItemDatabase.GetItemSellPrice(item,
                                shopPanel.ShopCharacter.GetCustomStat(ECustomStat.Negotiation),
                                shopPanel.BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
                            var priceString = string.Format("{0:D}", price);
                            UIManager.Instance.GetElement<UI_CharmTooltip>().ShowPrice(priceString);
                            UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateSellGuide();
                        }
                        else if (inventoryMode == EInventoryMode.Enchant)
                        {
                            UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateEnchantGuide();
                        }
                        else if (inventoryMode == EInventoryMode.None && !item.cannotThrow)
                        {
                            if (!UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
                                UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateThrowGuide();
                        }

                        Charm_Basic charm = null;
                        if (icon.Item.Charm != null)
                        {
                            charm = icon.Item.Charm;

                            // Slots of connected charms are marked with their sprites. Positions
                            // outside the grid or past storage are skipped.
                            var connectedCharmPositions = icon.Item.Charm.GetConnectedCharmPositions();

                            if (connectedCharmPositions != null && cachedStoneTabletFrames != null)
                            {
                                foreach (var connectedInfo in connectedCharmPositions)
                                {
                                    if (connectedInfo.position.x >= 0 && connectedInfo.position.x <
                                        cachedStoneTabletFrames.Length &&
                                        connectedInfo.position.y >= 0 && connectedInfo.position.y <
                                        cachedStoneTabletFrames[0].Length)
                                    {
                                        if (cachedStoneTabletFrames[connectedInfo.position.x][
                                            connectedInfo.position.y] == null)
                                        {
                                            continue;
                                        }

                                        cachedStoneTabletFrames[connectedInfo.position.x][connectedInfo.position.y]
                                            .SetActivePlaced(connectedInfo.sprite, true);
                                    }
                                }
                            }

                            // Criteria are ignored when the slot's ignore-criteria value is above
                            // 0, and then no better positions are suggested.
                            var ignoreCriteria = false;
                            if (icon.Item.Charm.Inventory.ignoreCriteriaMatrix.TryGetValue(
                                    new ItemPosition(icon.Item.XIdx, icon.Item.YIdx),
                                    out var stack))
                            {
                                ignoreCriteria = stack > 0;
                            }

                            // 현재 위치에서 조건이 충족되지 않으면 충족되는 위치를 표시
                            if (icon.Item.Charm.criteria != null && !ignoreCriteria
                                && !icon.Item.Charm.criteria.IsActivePosition(icon.Item, playerAvatar.Inventory,
                                    new ItemPosition(icon.Item.XIdx, icon.Item.YIdx))
                                && cachedStoneTabletFrames != null)
                            {
                                for (sbyte x = 0; x < cachedStoneTabletFrames.Length; x++)
                                {
                                    for (sbyte y = 0; y < cachedStoneTabletFrames[0].Length; y++)
                                    {
                                        if (playerAvatar.Inventory.PosToIdx(x, y) <
                                            playerAvatar.Inventory.CurrentInventoryStorage
                                            && icon.Item.Charm.criteria.IsActivePosition(icon.Item,
                                                playerAvatar.Inventory, new ItemPosition(x, y)))
                                        {
                                            cachedStoneTabletFrames[x][y].SetActivePlaced(item.Icon, true);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A charm with no live Charm instance falls back to its prefab
                            // component, which is used only for the dependency marks below.
                            if (item && item.resourcePrefab && item.resourcePrefab.TryGetComponent<Charm_Basic>(out var _charm))
                            { 
                                charm = _charm;
                            }
                        }
                        if (charm)
                        {
                            // Only charms with dependency conditions mark other charms. Every
                            // placed charm that the condition accepts gets its dependency frame
                            // turned on.
                            var dependCharm = charm as IDependencyConditionCharm;
                            if (dependCharm != null)
                            {
                                foreach (var row in itemIconMergedDatas)
                                {
                                    if (!row || !row.icon || row.icon.Item == null)
                                        continue;

                                    var itemCharm = row.icon.Item.Charm;
                                    if (!itemCharm)
                                        continue;
                                    if (dependCharm.IsDependencyValid(itemCharm))
                                    {
                                        row.dependencyFrame.gameObject.SetActive(true);
                                    }
                                }
                            }
                        }

                        break;
                    }

                case EItemType.StoneTablet:
                    {
                        // A rotation of -1 means the icon's own rotation, and any other value
                        // previews the tablet at that rotation.
                        int r;
                        if (rotation == -1)
                        {
                            r = icon.rotation;
                        }
                        else
                        {
                            r = rotation;
                        }

                        List<StoneTablet.AdditionMetadata> queries = null;
                        List<StoneTablet.AdditionMetadata> mqueries = null;
                        string query = "";
                        string conditionQuery = "";
                        // A live tablet gives queries that can depend on its instance. Otherwise
                        // the prefab's fixed query strings are used.
                        if (icon.Item.StoneTablet)
                        {
                            var tablet = icon.Item.StoneTablet;
                            query = tablet.GetQuery(icon.Item.InstanceID);
                            conditionQuery = tablet.GetConditionQuery(icon.Item.InstanceID);
                        }
                        else
                        {
                            var resourcePrefab = item.resourcePrefab;
                            if (resourcePrefab)
                            {
                                var tablet = resourcePrefab.GetComponent<StoneTablet>();
                                query = tablet.query;
                                conditionQuery = tablet.conditionQuery;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(query))
                        {
                            List<StoneTablet.HumanReadableAddition> desc = null;
                            // Queries are parsed against the grid size, the current storage, the
                            // tablet's slot and rotation r, giving absolute slots with a value for
                            // each.
                            queries = StoneTablet.ParseQuery(query, playerAvatar.Inventory.Width,
                                playerAvatar.Inventory.Height, playerAvatar.Inventory.CurrentInventoryStorage,
                                new ItemPosition(icon.X, icon.Y), r, out desc);
                        }

                        if (!string.IsNullOrWhiteSpace(conditionQuery))
                        {
                            List<StoneTablet.HumanReadableAddition> desc = null;
                            mqueries = StoneTablet.ParseQuery(conditionQuery, playerAvatar.Inventory.Width,
                                playerAvatar.Inventory.Height, playerAvatar.Inventory.CurrentInventoryStorage,
                                new ItemPosition(icon.X, icon.Y), r, out desc);
                        }


                        // In TabletMix mode no tablet tooltip opens and condition marks are
                        // dropped, but the effect marks below are still drawn.
                        if (inventoryMode != EInventoryMode.TabletMix)
                        {
                            
                            UIManager.Instance.GetElement<UI_StoneTabletTooltip>().SetCustomRotation(r);
                            UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Open(icon, icon.rectTransform,
                                icon.rectTransform.sizeDelta * 0.5f, icon.Item);
                            UIManager.Instance.GetElement<UI_StoneTabletTooltip>()
                                .AttachToUITarget(TooltipsParent);
                            var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
                            if (shopPanel.IsOpened)
                            {
                                var price = ItemDatabase.GetItemSellPrice(item,
                                    shopPanel.ShopCharacter.GetCustomStat(ECustomStat.Negotiation),
                                    shopPanel.BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
                                string priceString = string.Format("{0:D}", price);
                                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ShowPrice(priceString);
                                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ActivateSellGuide();
                            }
                            else
                            {
                                if (inventoryMode == EInventoryMode.None && !item.cannotThrow)
                                {
                                    if (!UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
                                        UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ActivateThrowGuide();
                                }
                                
                                // The rotate hint appears only for live tablets that
                                // DungeonManager reports as rotatable.
                                if (icon.Item.StoneTablet && DungeonManager.IsTabletRotatable(icon.Item.StoneTablet))
                                {
                                    UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ActivateRotateGuide();
                                }
                            }


                            if (playerAvatar.Inventory.tabletEngravingCount > 0)
                            {
                                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ActivateEngravingGuide();
                            }
                        }
                        else
                        {
                            mqueries = null;
                        }

                        if (cachedStoneTabletFrames != null)
                        {
                            if (mqueries != null)
                            {
                                foreach (var criteria in mqueries)
                                {
                                    var cond = new StoneTablet.AdditionCriteriaData(criteria);
                                    if (cond.effectType == StoneTablet.CriteriaType.Placed)
                                    {
                                        cachedStoneTabletFrames[cond.position.x][cond.position.y]
                                            .SetActivePlaced(item.Icon, true);
                                    }
                                }
                            }

                            var isTabletApplied = true;
                            if (icon.Item.StoneTablet)
                            {
                                isTabletApplied = icon.Item.StoneTablet.IsApplied;
                            }
                            
                            // Effect marks are drawn only while the tablet is applied. An item
                            // without a live tablet counts as applied. A positive numeric value
                            // shows level-up, a negative one level-down, and 0 or non-numeric
                            // values show nothing.
                            if (queries != null && isTabletApplied)
                            {
                                foreach (StoneTablet.AdditionMetadata addition in queries)
                                {
                                    if (addition.position.x < 0 || addition.position.y < 0 ||
                                        addition.position.x >= cachedStoneTabletFrames.Length ||
                                        addition.position.y >= cachedStoneTabletFrames[0].Length)
                                    {
                                        continue;
                                    }

                                    if (cachedStoneTabletFrames[addition.position.x][addition.position.y] == null)
                                    {
                                        continue;
                                    }
                                    
                                    if (int.TryParse(addition.value, out var value))
                                    {
                                        if (value > 0)
                                        {
                                            cachedStoneTabletFrames[addition.position.x][addition.position.y]
                                                .LVUpSetActive(true);
                                        }
                                        else if(value < 0)
                                        {
                                            cachedStoneTabletFrames[addition.position.x][addition.position.y]
                                                .LVDownSetActive(true);
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }

                default:
                    {
                        // In Identification mode an Identifiable item's tooltip also shows the
                        // identify cost and no sell or throw hints.
                        if (inventoryMode == EInventoryMode.Identification && item.type == EItemType.Identifiable)
                        {
                            var m_tooltip = UIManager.Instance.GetElement<UI_ItemTooltip>();
                            m_tooltip.ShowIdentifyCost();
                            m_tooltip.Open(icon, icon.rectTransform,
                                icon.rectTransform.sizeDelta * 0.5f, icon.Item);
                            m_tooltip.AttachToUITarget(TooltipsParent);
                        }
                        else
                        {
                            UIManager.Instance.GetElement<UI_ItemTooltip>().Open(icon, icon.rectTransform,
                                icon.rectTransform.sizeDelta * 0.5f, icon.Item);
                            UIManager.Instance.GetElement<UI_ItemTooltip>().AttachToUITarget(TooltipsParent);
                            var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
                            if (shopPanel.IsOpened)
                            {
                                int price = ItemDatabase.GetItemSellPrice(item, shopPanel.ShopCharacter.GetCustomStat(ECustomStat.Negotiation), shopPanel.BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
                                string priceString = string.Format("{0:D}", price);
                                UIManager.Instance.GetElement<UI_ItemTooltip>().ShowPrice(priceString);
                                UIManager.Instance.GetElement<UI_ItemTooltip>().ActivateSellGuide();
                            }
                            else if (inventoryMode == EInventoryMode.None && !item.cannotThrow)
                            {
                                if (!UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
                                    UIManager.Instance.GetElement<UI_ItemTooltip>().ActivateThrowGuide();
                            }
                        }


                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Removes flashes from every grid icon and clears the tablet, charm and dependency marks that
    /// OnItemSelected drew.
    /// </summary>
    private void OnItemDeselected(UI_NewInventoryIcon icon)
    {
        foreach (var otherItem in itemIcons)
        {
            otherItem.ClearFlash();
        }

        foreach (var cachedFrame in itemIconMergedDatas)
        {
            cachedFrame.stoneTabletFrame.LVUpSetActive(false);
            cachedFrame.stoneTabletFrame.LVDownSetActive(false);
            cachedFrame.stoneTabletFrame.SetActivePlaced(null, false);
            cachedFrame.stoneTabletFrame.SetActiveCharm(false);
            cachedFrame.dependencyFrame.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Mouse drop onto a sub-bag slot, using the mouse picker. A temporary item is stored if
    /// stacking allows, an item picked up from this inventory is swapped in unless it is
    /// destructible or refused, and drops from other inventories or with nothing held are passed to
    /// OnSubBagDrop.
    /// </summary>
    private void HandleDropSubBag(UI_SubBagIcon icon, PointerEventData eventData)
    {
        var currentLeftDragging = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentDraggable;
        if (currentLeftDragging)
        {
            if (currentLeftDragging.Inventory.subBagMatrix.TryGetValue(icon.X, out var data))
            {
                var entity = ItemDatabase.FindItemById(currentLeftDragging.EntityID);
                var maxStackSize = entity ? ItemDatabase.MaxStackCount(entity.type) : (sbyte)1;

                // 다른 아이템이면        또는 스택 가능한 아이템이 아님          또는 합치고 최대 구매수를 넘을 경우
                if (data.entityID != currentLeftDragging.EntityID || maxStackSize <= 1 ||
                    currentLeftDragging.Inventory.UnlimitedStackCount == false && ((data.quantity + currentLeftDragging.Quantity) > maxStackSize))
                {
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, false);
                    return;
                }
            }

            currentLeftDragging.Inventory.CmdTempStorageToSubBag(
                currentLeftDragging.InstanceID,
                icon.X);
            UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, true);
            return;
        }

        var currentPickedUp = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp;
        // 인벤토리의 아이템을 뽑아 든 상태 (그리드간 드래그 앤 드롭, 상점에서 구입 시)
        if (currentPickedUp)
        {
            if (currentPickedUp.Inventory == icon.Inventory)
            {
                if (currentPickedUp.Item != null && GridInventory.IsDestructibleItem(currentPickedUp.Item.InstanceID))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(trainingItemSubBagMessage.ToString(), 2f, false);
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, false);
                }
                else if (currentPickedUp.Item != null && currentPickedUp.Item.Entity && currentPickedUp.Item.Entity.cannotStoreInSubBag)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotStoreInSubBagMessage.ToString(), 2f, false);
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, false);
                }
                else
                {
                    icon.Inventory.CmdSwapSubBagAndInventory(new ItemPosition(currentPickedUp.X, currentPickedUp.Y), icon.X);
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, true);
                }
            }
            else
            {
                OnSubBagDrop?.Invoke(icon, eventData);
            }
        }
        else
        {
            // 보조 가방간 드래그 앤 드랍
            var currentDragSubBagdraggable = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSubBag;
            if (currentDragSubBagdraggable)
            {
                if (currentDragSubBagdraggable.Inventory == icon.Inventory)
                {
                    // Moving a slot onto itself still sends the swap command here, unlike the
                    // click path, which skips it.
                    icon.Inventory.CmdSwapSubBag(icon.X, currentDragSubBagdraggable.X);
                }

                UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, true);
            }
            else
            {
                OnSubBagDrop?.Invoke(icon, eventData);
            }
        }
    }


    /// <summary>
    /// Mouse drop onto a grid slot, using the mouse picker. A held sub-bag slot swaps into the
    /// grid, a box item is placed, an item from this inventory is swapped, and with nothing held
    /// the drop goes to the throw zone. Items from other inventories are passed to OnDrop.
    /// </summary>
    private void HandleDrop(UI_NewInventoryIcon icon, PointerEventData eventData)
    {
        // 보조 가방에서 그리드로 드래그 앤 드롭
        var currentDragSubBagdraggable = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSubBag;
        if (currentDragSubBagdraggable)
        {
            if (currentDragSubBagdraggable.Inventory == icon.Inventory)
            {
                var item = icon.Inventory.FindItem(icon.X, icon.Y);
                if (item != null && GridInventory.IsDestructibleItem(item.InstanceID))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(trainingItemSubBagMessage.ToString(), 2f, false);
                }
                else if (item != null && item.Entity && item.Entity.cannotStoreInSubBag)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotStoreInSubBagMessage.ToString(), 2f, false);
                }
                else
                {
                    icon.Inventory.CmdSwapSubBagAndInventory(new ItemPosition(icon.X, icon.Y), currentDragSubBagdraggable.X);
                }
            }

            UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, true);
            return;
        }
        
        // 상자 아이템을 그리드에 내려놓음
        var currentItemBoxdraggable = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentItemBoxIcon;
        if (currentItemBoxdraggable)
        {
            var itemBoxHolder = UIManager.Instance.GetElement<UI_ItemBoxPanel>();
            if (itemBoxHolder && itemBoxHolder.IsOpened)
            {
                itemBoxHolder.TryAcquireItem(
                    currentItemBoxdraggable.Item.entityID,
                    new ItemPosition(icon.X, icon.Y),
                    true);
            }

            UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemBoxIcon(null, false);
        }
        // 그리드간 드래그 앤 드롭
        else
        {
            // With nothing picked up, the drop is also given to the throw zone before listeners
            // are told through OnDrop.
            var currentPickedUp = UIManager.Instance.GetElement<UI_NewItemPicker>();
            if (!currentPickedUp.CurrentPickedUp)
            {
                if (itemDropZone)
                {
                    itemDropZone.HandleDrop(icon, eventData);
                }

                OnDrop?.Invoke(icon, eventData);
            }
            else if (currentPickedUp.CurrentPickedUp.Inventory != playerAvatar.Inventory)
            {
                OnDrop?.Invoke(icon, eventData);
                return;
            }
            else
            {
                if (EventSystem.current)
                {
                    // Focus is cleared and set again because the EventSystem does nothing when
                    // asked to select the object that is already selected. This makes the icon's
                    // select events fire again.
                    EventSystem.current.SetSelectedGameObject(null);
                    EventSystem.current.SetSelectedGameObject(icon.gameObject);

                    icon.Showing = false;

                    Debug.Log("Icon Swapped (Drag and Drop)");
                }

                playerAvatar.Inventory.Swap(icon.X, icon.Y, currentPickedUp.CurrentPickedUp.X,
                    currentPickedUp.CurrentPickedUp.Y);
                UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, true);
            }

            // Runs after the swap or drop so the tooltip and marks describe what now sits in the
            // slot.
            OnItemSelected(icon);
        }
    }

    private void HandleCustomStatChanged(SyncIDictionary<string, int>.Operation op, string key, int item)
    {
        // Any custom-stat change sets the trigger, and Update then checks the belt stat again.
        beltUiTrigger.SetValue(true);
    }

    /// <summary>
    /// Only a successful identification is shown. The cursor takes the item's icon at its slot with
    /// alpha 1 and the fade timer is restarted. Sub-cursors are cleared and filled from the charm
    /// up to the array's length, and any extra sub-icons are logged and skipped.
    /// </summary>
    private void HandleItemIdentified(EItemIdentificationResult result, Vector2Int origin, NewItemOwnInstance identified)
    {
        if (result != EItemIdentificationResult.IsIdentified)
        {
            return;
        }

        var itemIcon = cachedItemIcons[identified.XIdx][identified.YIdx];

        identifiedCursorGroup.alpha = 1;
        identifiedCursorTimer.SetTimer(0);
        identifiedCursor.sprite = itemIcon.Item.Entity.Icon;
        identifiedCursor.SetNativeSize();
        identifiedCursor.transform.position = itemIcon.transform.position;

        foreach (var itemImage in identifiedSubCursors)
        {
            itemImage.sprite = null;
        }

        for (int i = 0; i < identified.Charm.GetSubIconCount(); i++)
        {
            if (i >= identifiedSubCursors.Length)
            {
                UnityEngine.Debug.LogError("HandleItemIdentified : Sub icon index out of range : " + i);
                continue;
            }

            identifiedSubCursors[i].sprite =
                identified.Charm.GetSubIconImage(identified.Position, (bool)identified.Charm, i);
            identifiedSubCursors[i].rectTransform.anchoredPosition = identified.Charm.GetSubIconImageOffset(i);
        }

        foreach (var sub in identifiedSubCursors)
        {
            // Each sub-cursor is sized to its sprite's preferred size, so cleared slots shrink
            // along with the filled ones.
            sub.rectTransform.sizeDelta =
                new Vector2(sub.preferredWidth, sub.preferredHeight);
        }

        identifyFx.Activate();
        identifyFx.transform.position = itemIcon.transform.position;
    }

    /// <summary>
    /// Destroys every set-effect element after removing its callbacks, creates one per combo effect
    /// the inventory last applied, and orders them with the highest combo first. A failed
    /// Initialize is logged but the element is still added. The lowest-combo element, which ends up
    /// last, is made to navigate down into the skill icons.
    /// </summary>
    private void RebuildSetEffectElements()
    {
        foreach (var pair in setEffectElements)
        {
            if (pair.Value == null) continue;
            pair.Value.OnSelected = null;
            pair.Value.OnDeselected = null;
            Destroy(pair.Value.gameObject);
        }

        setEffectElements.Clear();

        foreach (var pair in playerAvatar.Inventory.lastAppliedComboEffects)
        {
            var state = pair.Value;

            var element = Instantiate(setEffectElementPrefab, setEffectZone);
            try
            {
                element.Initialize(pair.Key, playerAvatar, state, tooltipsParent, state.comboCount);
            }
            catch (Exception)
            {
                UnityEngine.Debug.LogError("Failed to initialize set effect element");
            }

            // Selecting an element shows the category frame on the matching grid items, and
            // deselecting hides it again.
            element.OnSelected += OnSetEffectElementSelected;
            element.OnDeselected += OnSetEffectElementDeselected;
            setEffectElements.Add(pair.Key, element);
        }

        // Same ordering as in Update: sorted by ascending combo and moved to the first sibling one
        // by one, so the highest combo ends up first.
        var orderedElements = setEffectElements.Values.ToList();
        orderedElements.Sort(((a, b) => a.comboCount - b.comboCount));
        foreach (var element in orderedElements)
        {
            element.transform.SetAsFirstSibling();
        }
        
        if (orderedElements.Count > 0)
        {
            var element = orderedElements[0];
            if (element && element.TryGetComponent<UI_BratavexButton>(out var bratavexButton))
            {
                bratavexButton.SetForceNavDownGroup(skillIconZone);
            }
        }
    }

    /// <summary>
    /// Turns on the category frame of every grid item whose entity lists the element's category.
    /// </summary>
    private void OnSetEffectElementSelected(UI_SetEffectElement element)
    {
        if (element)
        {
            // 세트 효과가 선택되면 해당 카테고리 프레임이 켜짐
            foreach (var itemDataIcon in itemIconMergedDatas)
            {
                if (!itemDataIcon || !itemDataIcon.icon)
                    continue;
                var item = itemDataIcon.icon.Item;
                if (item == null || item.Entity == null)
                    continue;
                if (item.Entity.categories.Contains(element.CategoryName) &&
                    itemDataIcon.categoryFrame)
                {
                    itemDataIcon.categoryFrame.SetActive(true);
                }
            }
        }
    }

    private void OnSetEffectElementDeselected(UI_SetEffectElement element)
    {
        if (element)
        {
            foreach (var itemDataIcon in itemIconMergedDatas)
            {
                if (!itemDataIcon || !itemDataIcon.icon)
                    continue;
                var item = itemDataIcon.icon.Item;
                if (item == null || item.Entity == null)
                    continue;
                if (item.Entity.categories.Contains(element.CategoryName) &&
                    itemDataIcon.categoryFrame)
                {
                    itemDataIcon.categoryFrame.SetActive(false);
                }
            }
        }
    }

    private void HandleLastAppliedComboEffectsChanged(SyncIDictionary<string, ComboEffectBase>.Operation op, string key,
        ComboEffectBase item)
    {
        // Both sync callbacks only request a rebuild, which Update carries out once per frame.
        requestRebuildSetEffectElements = true;
    }

    private void HandleSetEffectChanged(SyncIDictionary<string, int>.Operation op, string key, int item)
    {
        requestRebuildSetEffectElements = true;
    }

    /// <summary>
    /// Plays the unique-pair enchant effect on the slot: a green flash, the highlight animator
    /// moved to the icon and restarted, and the enchant sound. Positions outside the grid or past
    /// storage are ignored.
    /// </summary>
    private void HandleUniquePairEnchanted(ItemPosition pos)
    {
        if (cachedItemIcons == null)
        {
            return;
        }

        if (pos.x >= 0 && pos.y >= 0
                       && pos.x < cachedItemIcons.Length && pos.y < cachedItemIcons[0].Length)
        {
            var targetItemIcon = cachedItemIcons[pos.x][pos.y];
            if (targetItemIcon == null) return;


            targetItemIcon.CreateFlash(new Color32(0, 255, 0, 255));

            if (uniquePairHighlightAnimator)
            {
                uniquePairHighlightAnimator.transform.position = targetItemIcon.transform.position;
                uniquePairHighlightAnimator.gameObject.SetActive(true);
                uniquePairHighlightAnimator.ResetAnimation();
            }

            if (itemEnchantSoundEvent)
            {
                itemEnchantSoundEvent.Play();
            }
        }
    }

    /// <summary>
    /// Shows the unique-pair marker over the placed item with this instance ID. Nothing happens
    /// without an avatar, for an unknown ID, or for a slot without an icon.
    /// </summary>
    public void HighlightUniquePair(int instanceID)
    {
        if (!playerAvatar)
        {
            return;
        }

        var item = playerAvatar.Inventory.FindItemByInstanceID(instanceID);
        if (item == null)
        {
            return;
        }

        var pos = new Vector2Int(item.XIdx, item.YIdx);

        if (pos.x >= 0 && pos.y >= 0
                       && pos.x < cachedItemIcons.Length && pos.y < cachedItemIcons[0].Length)
        {
            var targetItemIcon = cachedItemIcons[pos.x][pos.y];
            if (targetItemIcon == null) return;

            uniquePairHighlightIcon.gameObject.SetActive(true);
            uniquePairHighlightIcon.transform.position = targetItemIcon.transform.position;
        }
    }

    public void UnhighlightUniquePair()
    {
        // Hides the marker. OnClosed calls this so the marker does not stay after the panel
        // closes.
        uniquePairHighlightIcon.gameObject.SetActive(false);
    }

    private void HandleCharmLevelChanged(Charm_Basic charm, int level)
    {
        if (!charm)
        {
            Debug.LogError("Charm is null");
            return;
        }
        if (cachedItemIcons == null)
        {
            return;
        }


        var pos = new Vector2Int(charm.xIdx, charm.yIdx);
        if (pos.x >= 0 && pos.y >= 0
                       && pos.x < cachedItemIcons.Length && pos.y < cachedItemIcons[0].Length)
        {
            if (cachedItemIcons[pos.x][pos.y] == null) return;
            var targetItemIcon = cachedItemIcons[charm.xIdx][charm.yIdx];
            if (EventSystem.current.currentSelectedGameObject == targetItemIcon.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(targetItemIcon.gameObject);
            }
        }
    }

    private void HandleCharmEffectRefreshed()
    {
        if (UIManager.Instance.CurrentControlStack != null && !UIManager.Instance.CurrentControlStack.Contains(this))
        {
            return;
        }
    }

    /// <summary>
    /// Turning the weapon display off shows a message when the panel is open and the game is not
    /// over, and clears the weapon quick slots through the controller. In either direction the
    /// weapon icons follow the toggle and the badges are redrawn.
    /// </summary>
    public void OnShowWeaponToggle(bool isOn)
    {
        if (!isOn)
        {
            Debug.Log("Reset weapon binding");

            if (!UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened && IsOpened)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(weaponOverrideDisableMessage.ToString(), 3f, false);
            }

            integratedActionController.ResetQuickSlotWeapon();
        }

        foreach (var weaponIcon in weaponIcons)
        {
            weaponIcon.gameObject.SetActive(isOn);
        }

        UpdateCastQuickSlot();
    }

    public void BindQuickSkill(int idx, bool isMouseClick)
    {
        BindQuickSkill(idx, EventSystem.current.currentSelectedGameObject, isMouseClick);
    }

    /// <summary>
    /// Binds quick slot idx to the selected object. Indices 100, 101 and 102 are treated as weapon
    /// slots and refused while the weapon toggle is off. Skill icons bind their magic, active or
    /// weapon button. Inventory icons bind only when isMouseClick is false, and only charms that
    /// are Charm_Magic or IActiveCasting.
    /// </summary>
    public void BindQuickSkill(int idx, GameObject obj, bool isMouseClick)
    {
        if (obj != null)
        {
            if (obj.TryGetComponent<UI_PlayerSkillIcon>(out var iconTarget))
            {
                if (idx == 100 || idx == 101 || idx == 102)
                {
                    if (!showWeaponToggle.isOn)
                    {
                        Debug.Log("Weapon binding disabled");
                        return;
                    }
                }

                if (iconTarget.Magic != null)
                {
                    integratedActionController.SetQuickSlot(idx, iconTarget.Magic);
                }
                else if (iconTarget.Active != null)
                {
                    integratedActionController.SetQuickSlot(idx, iconTarget.Active);
                }
                else if (iconTarget.weaponButton != -1)
                {
                    if (!showWeaponToggle.isOn)
                    {
                        Debug.Log("Weapon binding disabled");
                        return;
                    }

                    integratedActionController.SetQuickSlotWeapon(idx, iconTarget.weaponButton);
                }
            }
            else
            {
                if (obj.TryGetComponent<UI_NewInventoryIcon>(out var uiIconTarget))
                {
                    if (isMouseClick == false)
                    {
                        if (idx == 100 || idx == 101 || idx == 102)
                        {
                            if (!showWeaponToggle.isOn)
                            {
                                Debug.Log("Weapon binding disabled");
                                return;
                            }
                        }

                        var item = uiIconTarget.Item;
                        if (item != null && item.Charm != null)
                        {
                            if (item.Charm is Charm_Magic magicTarget)
                                integratedActionController.SetQuickSlot(idx, magicTarget);
                            else if (item.Charm is IActiveCasting activeTarget)
                                integratedActionController.SetQuickSlot(idx, activeTarget);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates the skill icons to match the controller's lists. Existing icons whose magic or
    /// active still appears are reused and kept in list order, new ones are created, and the rest
    /// are destroyed. Weapon icons are shown only with the toggle on. Navigation is made explicit
    /// so that down from every skill icon goes to the toggle, and then the badges are redrawn.
    /// </summary>
    private void UpdateTotalAction()
    {
        // 초기화
        foreach (var castImage in castQuickSlotImages)
        {
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }

        foreach (var castImage in castQuickSlotImagesWeapon)
        {
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }

        foreach (var iconPlayerSkill in weaponIcons)
        {
            iconPlayerSkill.gameObject.SetActive(false);
        }

        var oldIcons = new List<UI_PlayerSkillIcon>(skillIcons);
        skillIcons.Clear();

        foreach (var charm in integratedActionController.totalMagics)
        {
            // Matching icons are taken out of oldIcons so each is reused once. Whatever remains
            // after both loops is destroyed.
            var oldCharm = oldIcons.FirstOrDefault(icon => icon.IsSameMagic(charm));
            if (oldCharm != null)
            {
                oldIcons.Remove(oldCharm);
                skillIcons.Add(oldCharm);
            }
            else
            {
                var createdIcon = Instantiate(skillIconPrefab, skillIconZone);
                createdIcon.OnSelected += OnSkillSelected;
                createdIcon.SetMagicInfo(charm);
                if (createdIcon.TryGetComponent<UI_BratavexButton>(out var bratavexButton))
                    bratavexButton.SetForceNavUpGroup(setEffectZone);
                skillIcons.Add(createdIcon);
            }
        }

        foreach (var active in integratedActionController.totalActives)
        {
            var oldCharm = oldIcons.FirstOrDefault(icon => icon.IsSameActive(active));
            if (oldCharm != null)
            {
                oldIcons.Remove(oldCharm);
                skillIcons.Add(oldCharm);
            }
            else
            {
                var createdIcon = Instantiate(skillIconPrefab, skillIconZone);
                createdIcon.OnSelected += OnSkillSelected;
                createdIcon.SetActiveInfo(active);
                if (createdIcon.TryGetComponent<UI_BratavexButton>(out var bratavexButton))
                    bratavexButton.SetForceNavUpGroup(setEffectZone);
                skillIcons.Add(createdIcon);
            }
        }

        foreach (var rest in oldIcons)
        {
            Destroy(rest.gameObject);
        }

        if (showWeaponToggle.isOn)
        {
            foreach (var iconPlayerSkill in weaponIcons)
            {
                iconPlayerSkill.gameObject.SetActive(true);
            }
        }

        if (showWeaponToggle)
        {
            var navigation = showWeaponToggle.navigation;
            // The toggle's navigation is switched to explicit so the forced links set on the skill
            // icons are used.
            if (navigation.mode != Navigation.Mode.Explicit)
            {
                navigation.mode = Navigation.Mode.Explicit;
                showWeaponToggle.navigation = navigation;
            }

            foreach (var skillIcon in skillIcons)
            {
                if (skillIcon.TryGetComponent<UI_BratavexButton>(out var bratavexButton))
                    bratavexButton.SetForceNavDown(showWeaponToggle, false);
            }
        }


        UpdateCastQuickSlot();
    }

    /// <summary>
    /// Picks the tooltip by what the skill icon holds: the charm tooltip for magic or a
    /// Charm_Active, the synergy tooltip for a combo effect (failures are logged), and the skill
    /// tooltip for any other active.
    /// </summary>
    public void OnSkillSelected(UI_PlayerSkillIcon icon)
    {
        if (icon.Magic != null)
        {
            var charm = icon.Magic;
            UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform,
                icon.rectTransform.sizeDelta * 0.5f, charm.Item);
            UIManager.Instance.GetElement<UI_CharmTooltip>().AttachToUITarget(TooltipsParent);
        }
        else if (icon.Active != null)
        {
            var charm = icon.Active;
            if (charm is Charm_Active active)
            {
                UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform,
                    icon.rectTransform.sizeDelta * 0.5f, active.Item);
                UIManager.Instance.GetElement<UI_CharmTooltip>().AttachToUITarget(TooltipsParent);
            }
            else if (charm is ComboEffectBase combo)
            {
                try
                {
                    var category = ItemDatabase.FindItemCategory(combo.categoryName);
                    var data = new SynergyTooltipData()
                    {
                        itemCategory = category,
                        comboCount = combo.comboCount,
                    };
                    UIManager.Instance.GetElement<UI_SynergyTooltip>().Open(icon, icon.rectTransform,
                        icon.rectTransform.sizeDelta * 0.5f, data);
                    UIManager.Instance.GetElement<UI_SynergyTooltip>().AttachToUITarget(TooltipsParent);
                }
                catch (Exception e)
                {
                    Debug.LogError("Error showing synergy tooltip: " + e);
                }
            }
            else
            {
                var instance = new ActiveSkillTooltipInstance(charm);
                UIManager.Instance.GetElement<UI_SkillTooltip>().Open(icon, icon.rectTransform,
                    icon.rectTransform.sizeDelta * 0.5f, instance);
                UIManager.Instance.GetElement<UI_SkillTooltip>()
                    .AttachToUITarget(TooltipsParent);
            }
        }
    }

    private void HandleComboEffectMessageReceived(string categoryName, int combo)
    {
        // Only the category is queued. Update plays the animations one category per frame.
        requestComboEffectChanged.Enqueue(categoryName);
    }

    /// <summary>
    /// Detaches every badge, then for each skill icon and, with the toggle on, each weapon icon,
    /// attaches badge i to the icon matched by slot i through its magic, active or weapon button.
    /// The break means an icon shows only its lowest matching slot in each set. Badges left
    /// unattached are cleared.
    /// </summary>
    private void UpdateCastQuickSlot(bool empty = false)
    {
        var oldCastImages = new List<UI_SkillQuickSlotNumberImage>(castQuickSlotImages);
        var oldCastImagesWeapon= new List<UI_SkillQuickSlotNumberImage>(castQuickSlotImagesWeapon);
        
        foreach (var castImage in castQuickSlotImages)
        {
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }
        
        foreach (var castImage in castQuickSlotImagesWeapon)
        {
            castImage.gameObject.SetActive(false);
            castImage.SetParent(null);
        }

        foreach (var icon in skillIcons)
        {
            for (int i = 0; i < integratedActionController.quickSlots.Length; i++)
            {
                // Each icon stops at the first slot it matches, so an icon bound to slots 1 and 3
                // shows only the badge for slot 1.
                if (icon.Magic != null && icon.Magic == integratedActionController.quickSlots[i].magic)
                {
                    castQuickSlotImages[i].gameObject.SetActive(true);
                    castQuickSlotImages[i].SetParent(icon.transform);
                    castQuickSlotImages[i].Ping(icon.Magic, null, -1);
                    oldCastImages.Remove(castQuickSlotImages[i]);
                    break;
                }
                else if (icon.Active != null && icon.Active == integratedActionController.quickSlots[i].active)
                {
                    castQuickSlotImages[i].gameObject.SetActive(true);
                    castQuickSlotImages[i].SetParent(icon.transform);
                    castQuickSlotImages[i].Ping(null, icon.Active, -1);
                    oldCastImages.Remove(castQuickSlotImages[i]);
                    break;
                }
                else if (icon.weaponButton != -1 && icon.weaponButton == integratedActionController.quickSlots[i].weaponButton)
                {
                    castQuickSlotImages[i].gameObject.SetActive(true);
                    castQuickSlotImages[i].SetParent(icon.transform);
                    castQuickSlotImages[i].Ping(null, null, icon.weaponButton);
                    oldCastImages.Remove(castQuickSlotImages[i]);
                    break;
                }
            }
            
            for (int i = 0; i < integratedActionController.quickSlotsWeapon.Length; i++)
            {
                if (icon.Magic != null && icon.Magic == integratedActionController.quickSlotsWeapon[i].magic)
                {
                    castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                    castQuickSlotImagesWeapon[i].SetParent(icon.transform);
                    castQuickSlotImagesWeapon[i].Ping(icon.Magic, null, -1);
                    oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                    break;
                }
                else if (icon.Active != null && icon.Active == integratedActionController.quickSlotsWeapon[i].active)
                {
                    castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                    castQuickSlotImagesWeapon[i].SetParent(icon.transform);
                    castQuickSlotImagesWeapon[i].Ping(null, icon.Active, -1);
                    oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                    break;
                }
                else if (icon.weaponButton != -1 &&
                         icon.weaponButton == integratedActionController.quickSlotsWeapon[i].weaponButton)
                {
                    castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                    castQuickSlotImagesWeapon[i].SetParent(icon.transform);
                    castQuickSlotImagesWeapon[i].Ping(null, null, icon.weaponButton);
                    oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                    break;
                }
            }
        }

        if (showWeaponToggle.isOn)
        {
            foreach (var iconPlayerSkill in weaponIcons)
            {
                for (int i = 0; i < integratedActionController.quickSlots.Length; i++)
                {
                    if (iconPlayerSkill.Magic != null && iconPlayerSkill.Magic == integratedActionController.quickSlots[i].magic)
                    {
                        castQuickSlotImages[i].gameObject.SetActive(true);
                        castQuickSlotImages[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImages[i].Ping(iconPlayerSkill.Magic, null, -1);
                        oldCastImages.Remove(castQuickSlotImages[i]);
                        break;
                    }
                    else if (iconPlayerSkill.Active != null && iconPlayerSkill.Active == integratedActionController.quickSlots[i].active)
                    {
                        castQuickSlotImages[i].gameObject.SetActive(true);
                        castQuickSlotImages[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImages[i].Ping(null, iconPlayerSkill.Active, -1);
                        oldCastImages.Remove(castQuickSlotImages[i]);
                        break;
                    }
                    else if (iconPlayerSkill.weaponButton != -1 && iconPlayerSkill.weaponButton == integratedActionController.quickSlots[i].weaponButton)
                    {
                        castQuickSlotImages[i].gameObject.SetActive(true);
                        castQuickSlotImages[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImages[i].Ping(null, null, iconPlayerSkill.weaponButton);
                        oldCastImages.Remove(castQuickSlotImages[i]);
                        break;
                    }
                }
                
                for (int i = 0; i < integratedActionController.quickSlotsWeapon.Length; i++)
                {
                    if (iconPlayerSkill.Magic != null && iconPlayerSkill.Magic == integratedActionController.quickSlotsWeapon[i].magic)
                    {
                        castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                        castQuickSlotImagesWeapon[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImagesWeapon[i].Ping(iconPlayerSkill.Magic, null, -1);
                        oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                        break;
                    }
                    else if (iconPlayerSkill.Active != null && iconPlayerSkill.Active == integratedActionController.quickSlotsWeapon[i].active)
                    {
                        castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                        castQuickSlotImagesWeapon[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImagesWeapon[i].Ping(null, iconPlayerSkill.Active, -1);
                        oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                        break;
                    }
                    else if (iconPlayerSkill.weaponButton != -1 &&
                             iconPlayerSkill.weaponButton == integratedActionController.quickSlotsWeapon[i].weaponButton)
                    {
                        castQuickSlotImagesWeapon[i].gameObject.SetActive(true);
                        castQuickSlotImagesWeapon[i].SetParent(iconPlayerSkill.transform);
                        castQuickSlotImagesWeapon[i].Ping(null, null, iconPlayerSkill.weaponButton);
                        oldCastImagesWeapon.Remove(castQuickSlotImagesWeapon[i]);
                        break;
                    }
                }
            }
        }

        // Badges that no icon claimed are cleared so no stale number is left.
        foreach (var rest in oldCastImages)
        {
            rest.Clear();
        }
        
        foreach (var rest in oldCastImagesWeapon)
        {
            rest.Clear();
        }
    }

    /// <summary>
    /// Finds the grid icon holding the rotated tablet, plays the rotate sound, and selects it again
    /// with the new rotation so the tooltip and affected-slot marks show the new orientation. Only
    /// the first matching icon is updated.
    /// </summary>
    private void HandleTabletRotated(StoneTablet tablet, int rotation)
    {
        if (!tablet)
        {
            return;
        }

        foreach (var icon in itemIcons)
        {
            if (icon)
            {
                var item = icon.Item;
                if (item != null && item.Entity.type == EItemType.StoneTablet && item.StoneTablet &&
                    item.StoneTablet == tablet)
                {
                    if (tabletStoneRotateSoundEvent)
                    {
                        tabletStoneRotateSoundEvent.Play();
                    }

                    OnItemSelected(icon, rotation);
                    break;
                }
            }
        }
    }
}
