/*
 * Drives the reward screen shown when a player opens a sephirite: a timed opening animation
 * (fade-in, shake, white flash, floating shards), then a ring of reward icons that can be taken
 * into the inventory or a sub bag, rerolled, rotated, skipped or converted into a reroll die.
 * SetSephirite must run before Open, since OnOpened reads the stored sephirite and avatar,
 * subscribes to their events and starts the appearance coroutine; OnClosed undoes those
 * subscriptions and nulls the fields. Update performs all per-frame fades, bobbing and sliding
 * from boolean flags that the coroutine or Skip switch on. Each accepted pick first unsubscribes
 * from the sephirite and destroys the icons, then sends the choice through the avatar, and the
 * icon list is kept index-aligned with the sephirite's reward list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using FMODUnity;
using Mirror;
using System.Linq;
using System.Diagnostics;
using UnityEngine.Serialization;
using TMPro;
using Febucci.UI.Core;
using Debug = UnityEngine.Debug;

/// <summary>
/// Sephirite Reward : To select reward items
/// </summary>
public partial class UI_SephiriteRewardPanel : UIBase, IUIPlayerSettable
{
    #region Panel Images
    [Header("Panel Images")]
    public Image sephiriteImage;
    /// <summary>
    /// Parallel per-shard lists: entry i of every list below belongs to sephiriteShards[i]. Awake
    /// fills the shards and their rest positions, and OnOpened rebuilds the others, so all stay the
    /// same length.
    /// </summary>
    private List<Image> sephiriteShards = new List<Image>();
    private List<Vector2> sephiriteShardPoss = new List<Vector2>();
    private List<bool> sephiriteShardFloatings = new List<bool>();
    private List<float> sephiriteShardAngles = new List<float>();
    private List<float> sephiriteShardSpeedMults = new List<float>();
    private List<float> sephiriteShardMoveSpeeds = new List<float>();
    private List<float> sephiriteShardFloatingDistances = new List<float>();

    public Image sephiriteWhiteImage;
    public Transform sephiriteShardGroup;
    /// <summary>
    /// Set by the appearance coroutine or Skip; while true, Update animates the shards, first
    /// easing them back to rest, then bobbing them.
    /// </summary>
    private bool showSephiriteShards = false;
    public UI_FlashScreen flashScreen;
    
    public Image backgroundImage;
    public RectTransform sephiriteParent;
    private bool showBackground = false;
    private bool showSephirite = false;
    private bool showWhiteSephirite = false;
    /// <summary>
    /// When true, Update slides sephiriteParent's anchored x toward 0.
    /// </summary>
    private bool zoneMoveLeft = false;
    /// <summary>
    /// Phase of the idle bob of sephiriteImage; reset to 0 on each open.
    /// </summary>
    private float imageSinRadian = 0;

    /// <summary>
    /// Set by the appearance coroutine; the animator transitions built in Start read it to move
    /// from an idle state to the matching shake state.
    /// </summary>
    private Trigger sephiriteShakeTrigger = new Trigger();
    public Animator2D_MultipleUI animator;
    #endregion

    [Header("Skip")]
    public GameObject skipGuide;
    /// <summary>
    /// True from OnOpened (except on the first sephirite ever opened) until the rewards are shown;
    /// while false, Skip only forces the fades on.
    /// </summary>
    private bool isSkippable;
    /// <summary>
    /// Keeps Skip from building the icon ring a second time when the coroutine has already built
    /// it.
    /// </summary>
    private bool isIconGenerated = false;

    [Header("Rewards")]
    public CanvasGroup rewardsGroup;
    /// <summary>
    /// Desired interactability of rewardsGroup; Update applies it each frame unless the stats panel
    /// is open.
    /// </summary>
    public bool rewardsGroupInteractable = false;
    public RectTransform rewardZone;
    public RectTransform rewardCenterPosition;
    public Transform[] sephiriteRewardPositions = new Transform[0];
    public UI_SephiriteRewardElement rewardPrefab;
    private List<UI_SephiriteRewardElement> rewardElements = new List<UI_SephiriteRewardElement>();
    // Pick UP
    [Header("Pick Up")]
    public Image rewardPickCursor;
    public bool pickedUpByLeftClick = false;
    /// <summary>
    /// -1 means this panel holds no reward; any other value makes Update move rewardPickCursor to
    /// the mouse and makes a begin-drag be ignored.
    /// </summary>
    private int currentPickedRewardIdx = -1;

    [Header("UI Sounds")]
    public StudioEventEmitter startSound;
    public StudioEventEmitter generateItemSound;
    public StudioEventEmitter convertRerollDiceSound;
    public StudioEventEmitter rerollSound;
    public StudioEventEmitter selectSound;

    // Store
    public Sephirite sephirite = null;
    /// <summary>
    /// Avatar whose sephirite is shown, set by SetSephirite and nulled by OnClosed, unlike
    /// playerAvatar, which comes from Connect.
    /// </summary>
    private PlayerAvatar openedAvatar = null;
    private LevelController avatarToLevelController = null;

    public LocalizedString rerollGuideString = new LocalizedString("UI_SephiritePanel_RerollGuide");
    public LocalizedString rerollGuideStringFree = new LocalizedString("UI_SephiritePanel_RerollGuide_Free");
    public LocalizedString convertRerollDiceString = new LocalizedString("UI_SephiritePanel_ConvertRerollDice");
    public LocalizedString convertRerollDicePopupString = new LocalizedString("UI_SephiritePanel_ConvertRerollDicePopup");
    
    public LocalizedString skipSelectString = new LocalizedString("UI_SephiritePanel_SkipSelect");
    public LocalizedString skipSelectPopupString = new LocalizedString("UI_SephiritePanel_SkipSelectPopup");
    
    [Header("Reroll")]
    public GameObject rerollButtonDiceImage;
    public CanvasGroup rerollButtonGroup;
    public TextMeshProUGUI rerollGuideText;
    
    [Header("Convert Reroll Dice")]
    public CanvasGroup convertRerollDiceButtonGroup;
    public TextMeshProUGUI convertRerollDiceText;

    [Header("Skip Select")]
    public CanvasGroup skipSelectButtonGroup;
    public TextMeshProUGUI skipSelectText;
    
    [Header("String")]
    public LocalizedString uniqueEffectOverlappedString = new LocalizedString("UI_SephiritePanel_UniqueEffectOverlapped");
    public LocalizedString uniquePairLevelOver = new LocalizedString("UI_SephiritePanel_UniquePairLevelOver");
    public LocalizedString dropUniqueItemMessage = new LocalizedString("");
    public LocalizedString dropConnectedUniqueItemMessage = new LocalizedString("");

    [Header("Tutorial")]
    public LocalizedString charmTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_Charm");
    public RectTransform[] charmTutorialImages;
    public RectTransform[] charmTutorialTexts;

    [Header("Convert Dice Tutorial")]
    public LocalizedString convertDiceTitle;
    public RectTransform convertDiceImagePrefab;
    public RectTransform convertDiceTextPrefab;

    [Header("Inventory Full Msg")]
    public LocalizedString inventoryFullMsg = new LocalizedString("SystemMessage_InventoryIsFull");
    public LocalizedString inventorySlotAlreadyFullMsg = new LocalizedString("SystemMessage_InventorySlotAlreadyFull");
    public EventReference inventoryFullSound;
    /// <summary>
    /// Shared by all instances; when false the coroutine does not show the skip guide, though Skip
    /// itself still works.
    /// </summary>
    public static bool EnableSkipGuide { get; set; } = true;
    private UI_NewInventoryIcon lastIcon;
    PlayerAvatar playerAvatar;

    protected override void Awake()
    {
        base.Awake();

        // sephiriteShards GetComponent<Image> in sephiriteShardsParent GroupshephiriteShards
        for (int i = 0; i < sephiriteShardGroup.childCount; i++)
        {
            // Children without an Image are skipped, so list index i need not equal child index i.
            if (sephiriteShardGroup.GetChild(i).TryGetComponent<Image>(out Image image))
            {
                sephiriteShards.Add(image);
                sephiriteShardPoss.Add(image.rectTransform.anchoredPosition);
                sephiriteShardFloatings.Add(false);
            }
        }
    }

    void Start()
    {
        // Each criterion is checked while the animator sits in its source state: IDLE branches to
        // a type-specific idle for BIG, BOSS and TABLET sephirites, and each idle state moves to
        // its shake state once the shake trigger is set. The lambdas read the sephirite field when
        // evaluated, so they follow whichever sephirite SetSephirite stored.
        List<FSMTransitionMetadata> animatorTransitions = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "IDLE_MINIBOSS",
                new FSMTransitionCriteria(() => { return sephirite.type == Sephirite.Type.BIG; })),
            new FSMTransitionMetadata("IDLE", "IDLE_BOSS",
                new FSMTransitionCriteria(() => { return sephirite.type == Sephirite.Type.BOSS; })),
            new FSMTransitionMetadata("IDLE", "IDLE_TABLET",
                new FSMTransitionCriteria(() => { return sephirite.type == Sephirite.Type.TABLET; })),
            
            new FSMTransitionMetadata("IDLE", "SHAKE",
                new FSMTransitionCriteria(sephiriteShakeTrigger.IsTriggered)),
            new FSMTransitionMetadata("IDLE_MINIBOSS", "SHAKE_MINIBOSS",
                new FSMTransitionCriteria(sephiriteShakeTrigger.IsTriggered)),
            new FSMTransitionMetadata("IDLE_BOSS", "SHAKE_BOSS",
                new FSMTransitionCriteria(sephiriteShakeTrigger.IsTriggered)),
            new FSMTransitionMetadata("IDLE_TABLET", "SHAKE_TABLET",
                new FSMTransitionCriteria(sephiriteShakeTrigger.IsTriggered)),
        };

        animator.SetTransition(animatorTransitions);
    }

    void OnDisable()
    {
        // Clears Showing on the last icon and drops the reference when the panel is disabled.
        if (lastIcon)
        {
            lastIcon.Showing = false;
            lastIcon = null;
        }
    }

    void Update()
    {
        // The rotate input turns the sephirite one step, wrapping with (rotation + 1) % 4 so 3
        // becomes 0. It is ignored while either picker holds a reward or while a UI object other
        // than a reward element is selected. The new value returns through
        // OnRotationChangedClientside to HandleRotationChanged.
        if (UIInputModule.current.rotateItemControlAction.action.WasPerformedThisFrame())
        {
            UI_SephiriteRewardElement picker1 =
                UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward;
            UI_SephiriteRewardElement picker2 =
                UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSephiriteReward;
            GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
            if (picker1 == null && picker2 == null)
            {
                if (currentSelected == null || rewardElements.Any(e => e.gameObject == currentSelected))
                {
                    if (sephirite)
                    {
                        sephirite.Rotate((sephirite.rotation + 1) % 4);
                    }
                }
            }
        }

        // An open stats panel blocks clicks on the rewards; otherwise the group follows
        // rewardsGroupInteractable.
        if (UIManager.Instance.GetElement<UI_StatsPanel>().IsOpened)
        {
            rewardsGroup.blocksRaycasts = rewardsGroup.interactable = false;
        }
        else
        {
            rewardsGroup.blocksRaycasts = rewardsGroup.interactable = rewardsGroupInteractable;
        }

        // Entering battle with the panel open closes it at once and skips the rest of this frame's
        // animation.
        if (IsOpened && openedAvatar && openedAvatar.IsInBattle)
        {
            Close();
            return;
        }

        if (currentPickedRewardIdx >= 0)
        {
            Vector2 pos;
            // Converts the mouse position into the canvas's local space, then back to world space
            // through the panel root, so the cursor follows the pointer.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ParentRoot.Canvas.transform as RectTransform,
                Mouse.current.position.ReadValue(), ParentRoot.Canvas.worldCamera, out pos);
            rewardPickCursor.transform.position = ParentRoot.transform.TransformPoint(pos);
        }

        // The phase grows 0.2 rad per second, so one bob cycle takes about 31 s, and y swings 12
        // units around 40.
        imageSinRadian += Time.deltaTime * 0.2f;
        sephiriteImage.rectTransform.anchoredPosition =
            new Vector2(0, 40f + Mathf.Sin(imageSinRadian) * 12f);

        // Sephirite Shards
        if (showSephiriteShards)
        {
            for (int i = 0; i < sephiriteShards.Count; i++)
            {
                // Floating shards bob around their rest position with their own speed multiplier
                // and distance.
                if (sephiriteShardFloatings[i])
                {
                    sephiriteShardAngles[i] += Time.deltaTime * 0.2f * sephiriteShardSpeedMults[i];
                    sephiriteShards[i].rectTransform.anchoredPosition = new Vector2(
                        sephiriteShardPoss[i].x, sephiriteShardPoss[i].y + Mathf.Sin(sephiriteShardAngles[i]) * sephiriteShardFloatingDistances[i]);
                }
                else
                {
                    // The distance is measured before this frame's lerp. Once it falls under 0.1,
                    // the shard switches to floating, which sets its position from the rest point
                    // exactly.
                    var dist = sephiriteShardPoss[i] - sephiriteShards[i].rectTransform.anchoredPosition;
                    // A lerp factor of deltaTime times 8 to 12.5 covers roughly 13 to 21 percent
                    // of the remaining gap per frame at 60 fps.
                    sephiriteShards[i].rectTransform.anchoredPosition =
                        Vector3.Lerp(sephiriteShards[i].rectTransform.anchoredPosition,
                        sephiriteShardPoss[i], Time.deltaTime * sephiriteShardMoveSpeeds[i]);
                    if (dist.magnitude < 0.1f)
                    {
                        sephiriteShardFloatings[i] = true;
                    }
                }
            }
        }
        
        // Sephirite White
        Color sephiriteWhiteColor = sephiriteWhiteImage.color;
        // Alphas in this and the next two blocks only rise and clamp; OnOpened is what sets them
        // back to 0. White reaches full opacity in about a third of a second.
        if (showWhiteSephirite && sephiriteWhiteImage.enabled == true)
        {
            sephiriteWhiteColor.a += Time.deltaTime * 3f;
            if (sephiriteWhiteColor.a > 1f)
            {
                sephiriteWhiteColor.a = 1f;
            }
        }
        sephiriteWhiteImage.color = sephiriteWhiteColor;
        
        // Background
        Color backgroundColor = backgroundImage.color;
        if (showBackground)
        {
            backgroundColor.a += Time.deltaTime * 3f;
            // The background caps at 0.95 alpha, reached in about 0.32 s.
            if (backgroundColor.a > 0.95f)
            {
                backgroundColor.a = 0.95f;
            }
        }
        backgroundImage.color = backgroundColor;

        // Sephirite
        Color sephiriteImageColor = sephiriteImage.color;
        if (showSephirite)
        {
            // The sephirite image fades in at 5 per second, reaching full opacity in 0.2 s.
            sephiriteImageColor.a += Time.deltaTime * 5f;
            if (sephiriteImageColor.a > 1f)
            {
                sephiriteImageColor.a = 1f;
            }
        }
        sephiriteImage.color = sephiriteImageColor;

        // Sephirite Parent
        Vector2 sephiriteParentPos = sephiriteParent.anchoredPosition;
        if (zoneMoveLeft)
        {
            // Velocity is the gap to x = 0, capped at 50. For the positive x left by re-anchoring
            // it is negative, so the cap does not bite. Example: x = 100 gives velocity -100 and,
            // at deltaTime 0.016, a step of -4.8. Once x reaches or passes 0 it snaps to 0.
            float velocity = 0f - sephiriteParentPos.x;
            if (velocity > 50f) velocity = 50f;
            float x = velocity * Time.deltaTime * 3f;
            if (sephiriteParentPos.x <= 0f)
            {
                sephiriteParentPos.x = 0f;
            }
            else
            {
                sephiriteParentPos.x = sephiriteParentPos.x + x;
            }
        }
        sephiriteParent.anchoredPosition = sephiriteParentPos;
    }

    /// <summary>
    /// Keeps the local player's avatar for its reopen event and for its inventory, which
    /// CreateRewardIcon scans for overlaps.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.OnSephiriteUIReopenlientside += HandleSephiriteUIReopen;
    }
    
    /// <summary>
    /// Unsubscribes from the avatar stored by Connect and forgets it.
    /// </summary>
    public void Disconnect()
    {
        playerAvatar.OnSephiriteUIReopenlientside -= HandleSephiriteUIReopen;
        playerAvatar = null;
    }

    /// <summary>
    /// Unsubscribes from the previous sephirite first, while this.sephirite still points at it, so
    /// a reused panel does not keep handlers on the old one. The immediate
    /// HandleFreeRerollCountChanged call fills the reroll text and needs openedAvatar, which is why
    /// it comes after the fields are set.
    /// </summary>
    public void SetSephirite(Sephirite sephirite, PlayerAvatar openedAvatar, LevelController levelController)
    {
        ClearSephiriteCallback();
        this.sephirite = sephirite;
        this.openedAvatar = openedAvatar;
        this.avatarToLevelController = levelController;

        sephirite.rewards.Callback += UpdateIcon;
        sephirite.OnFreeRerollCountChanged += HandleFreeRerollCountChanged;
        sephirite.OnRotationChangedClientside += HandleRotationChanged;
        HandleFreeRerollCountChanged(sephirite.freeRerolledCounter);
    }

    private void HandleRotationChanged(int rotation)
    {
        // Applies the new rotation to every icon.
        foreach (var e in rewardElements)
        {
            e.Rotate(rotation);
        }
    }

    /// <summary>
    /// Sends the reroll request through the sephirite with the avatar's object. Both pickers are
    /// cleared so no reward stays held across the reroll.
    /// </summary>
    public void Reroll()
    {
        if (!sephirite) return;
        Debug.Log("Request Reroll Sephirite From UI");
        sephirite.Reroll(openedAvatar.gameObject);

        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);

        if (rerollSound)
        {
            rerollSound.Play();
        }
    }

    /// <summary>
    /// On confirmation, sends reward index -1 with position (-1, -1) to take nothing. Callbacks are
    /// dropped and icons destroyed first, so later reward-list changes no longer reach UpdateIcon.
    /// </summary>
    public void SkipSelect()
    {
        if (!sephirite) return;

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(skipSelectPopupString.ToString(),
           () =>
           {
               ClearSephiriteCallback();
               ClearRewardIcon();
               openedAvatar.SelectSephiriteReward(sephirite, -1, new ItemPosition(-1, -1));
           }
       );
    }

    /// <summary>
    /// Works like skipping (index -1), but also adds one die to the avatar and calls
    /// RequestCreateDice(0, 0.75f) on it.
    /// </summary>
    public void ConvertRerollDice()
    {
        if (!sephirite) return;
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);

        // Captured because OnClosed nulls openedAvatar and sephirite before the confirm callback may run.
        var localOpenedAvatar = openedAvatar;
        var localSephirite = sephirite;
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(convertRerollDicePopupString.ToString(),
            () =>
            {
                // The captured avatar is checked because the panel may have closed while the box
                // was open.
                if (localOpenedAvatar)
                {
                    ClearSephiriteCallback();
                    ClearRewardIcon();
                    localOpenedAvatar.SelectSephiriteReward(localSephirite, -1, new ItemPosition(-1, -1));
                    if (convertRerollDiceSound != null)
                    {
                        convertRerollDiceSound.Play();
                    }

                    localOpenedAvatar.AddDice(1);
                    localOpenedAvatar.RequestCreateDice(0, 0.75f);
                }
            });

    }

    /// <summary>
    /// Requires SetSephirite to have run first, because the sephirite's sound and openedAvatar are
    /// used directly here. Resets every animation flag, colour and shard list to the unopened look,
    /// then starts the appearance coroutine; the subscriptions made here are undone in OnClosed.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();

        if (sephirite.interactSoundEvent)
        {
            sephirite.interactSoundEvent.Play();
        }

        // SephiriteOpenVeryFirst defaults to true when absent, so a fresh save cannot skip its
        // first opening; the tutorial coroutines clear the key.
        isSkippable = true;
        // If it's the first sephirite you open ever, don't allow skip
        if (SaveManager.Current.GetBool("SephiriteOpenVeryFirst", true))
        {
            isSkippable = false;
        }

        skipGuide.SetActive(false);

        // The rewards stay locked until the sequence or Skip unlocks them.
        rewardsGroupInteractable = false;
        currentPickedRewardIdx = -1;
        rewardPickCursor.enabled = false;

        imageSinRadian = 0;
        sephiriteParent.anchorMin = sephiriteParent.anchorMax = new Vector2(0.5f, 0.5f);
        sephiriteParent.anchoredPosition = new Vector2(0, 0);

        sephiriteImage.color = new Color(1, 1, 1, 0);
        sephiriteImage.enabled = true;
        
        showWhiteSephirite = false;
        sephiriteWhiteImage.color = new Color(1, 1, 1, 0);
        sephiriteWhiteImage.enabled = true;
        
        showSephiriteShards = false;
        sephiriteShardAngles.Clear();
        sephiriteShardFloatingDistances.Clear();
        sephiriteShardSpeedMults.Clear();
        sephiriteShardFloatings.Clear();
        sephiriteShardMoveSpeeds.Clear();
        // Each shard starts hidden at (0, -15) with fresh random values: a float distance of 2 to
        // 5, an ease-back speed of 8 to 12.5 and a bob speed multiplier.
        foreach (var shard in sephiriteShards)
        {
            shard.rectTransform.anchoredPosition = new Vector2(0, -15);
            shard.enabled = false;
            sephiriteShardFloatings.Add(false);
            sephiriteShardAngles.Add(0f);
            sephiriteShardFloatingDistances.Add(Random.Range(2f, 5f));
            // sign(r) + r keeps the multiplier between 0.5 and 1.5 in size with a random
            // direction: r = -0.2 gives -1.2, and r = 0.3 gives 1.3.
            float r = Random.Range(-0.5f, 0.5f);
            sephiriteShardSpeedMults.Add(1f * Mathf.Sign(r) + r);
            sephiriteShardMoveSpeeds.Add(Random.Range(8f, 12.5f));
        }

        backgroundImage.color = new Color(0, 0, 0, 0);
        showBackground = false;
        showSephirite = false;

        // Returns the animator to its entry state and disarms the shake trigger, so the shake
        // replays on this opening.
        animator.SetEntryState();
        sephiriteShakeTrigger.SetValue(false);

        rerollButtonGroup.gameObject.SetActive(false);
        skipSelectButtonGroup.gameObject.SetActive(false);
        convertRerollDiceButtonGroup.gameObject.SetActive(false);

        zoneMoveLeft = false;

        // Cleared so this opening builds its own icons through either the coroutine or Skip.
        isIconGenerated = false;
        openedAvatar.OnRerollDiceValueChangedClientside += HandleDiceValueChanged;
        StartCoroutine(SephiriteUIApperanceCoroutine());

        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnDrop += HandleItemDrop;
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnSubBagDrop += HandleSubBagItemDrop;
    }

    public override void OnClosed()
    {
        base.OnClosed();

        // Items left in the avatar's temporary storage are thrown at its position on close.
        openedAvatar.Inventory.CmdThrowAllTempStorage(openedAvatar.transform.position);

        openedAvatar.OnRerollDiceValueChangedClientside -= HandleDiceValueChanged;
        // Must run before sephirite is nulled, because ClearSephiriteCallback returns early when
        // the field is null.
        ClearSephiriteCallback();
        openedAvatar = null;
        sephirite = null;
        avatarToLevelController = null;
        ClearRewardIcon();
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnDrop -= HandleItemDrop;
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnSubBagDrop -= HandleSubBagItemDrop;

        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
    }

    /// <summary>
    /// Jumps straight to the final state of the appearance sequence. It does nothing until rewards
    /// are generated, and when skipping is not allowed it only forces the fades on.
    /// </summary>
    public void Skip()
    {
        if (sephirite && !sephirite.isGenerated)
        {
            return;
        }

        showSephirite = true;
        showBackground = true;

        if (!isSkippable)
        {
            return;
        }

        skipGuide.SetActive(false);

        rewardsGroupInteractable = true;

        // Stops the appearance coroutine, and any tutorial coroutine, so their timed steps do not
        // run after this.
        StopAllCoroutines();
        flashScreen.Flash(new Color(1, 1, 1, 0.05f), 0.33f, EFlashScreenTImeType.SCALED);

        sephiriteImage.enabled = false;
        sephiriteWhiteImage.enabled = false;

        showSephiriteShards = true;
        foreach (var shard in sephiriteShards)
        {
            shard.enabled = true;
        }
        // Shards are set to floating at once, so Update places them directly at their rest
        // positions instead of easing them in.
        for (int i = 0; i < sephiriteShardFloatings.Count; i++)
        {
            sephiriteShardFloatings[i] = true;
        }

        if (!isIconGenerated)
        {
            GenerateIcon(sephirite.Rewards);
            isIconGenerated = true;
        }

        // Free rerolls left are the avatar's FREEITEMREROLL stat minus those already used on this
        // sephirite; for example, 2 minus 1 used leaves 1.
        int freeDice = openedAvatar.GetCustomStatUnsafe("FREEITEMREROLL");
        SetRerollCount(openedAvatar.rerollDice, freeDice - sephirite.freeRerolledCounter);
        rerollButtonGroup.gameObject.SetActive(true);

        UI_CharacterStatusPanel statusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        statusPanel.ControlCombine(this);
        statusPanel.Open();

        // Set pos
        sephiriteParent.anchorMin = sephiriteParent.anchorMax = new Vector2(0.25f, 0.5f);
        sephiriteParent.anchoredPosition = new Vector2(0, 0);
        isSkippable = false;

        // Skip Select
        if (openedAvatar.GetCustomStat(ECustomStat.GiveUpRewardDice) > 0)
        {
            convertRerollDiceText.text = Loc.Convert(convertRerollDiceString.ToString());
            convertRerollDiceButtonGroup.gameObject.SetActive(true);

            // Started as a separate coroutine here, not awaited as in the appearance sequence, so
            // the rewards are already clickable while the tutorial shows.
            if (SaveManager.Current.GetBool("ShowDiceConvertTutorial", true))
            {
                StartCoroutine(TutorialPopup_DiceConvert());
            }
        }
        else
        {
            skipSelectText.text = Loc.Convert(skipSelectString.ToString());
            skipSelectButtonGroup.gameObject.SetActive(true);
        }

        // Tutorial Popup
        if (SaveManager.Current.GetBool("SephiriteOpenVeryFirst", true))
        {
            StartCoroutine(TutorialPopup());
        }
    }

    /// <summary>
    /// Plays the opening on fixed timings: it waits for rewards, shakes after 0.66 s, starts the
    /// white fade 0.7 s later, then breaks into shards and icons after 0.2 s for NORMAL or 0.6 s
    /// for other types. It then re-anchors, slides left and shows the controls. The rewards become
    /// interactable only at the end, after any awaited tutorial popups.
    /// </summary>
    IEnumerator SephiriteUIApperanceCoroutine()
    {
        showSephirite = true;
        showBackground = true;

        // Waits a frame at a time until the sephirite reports generated rewards and the list is
        // non-empty; it also stops waiting if the sephirite field becomes null.
        while (sephirite && (!sephirite.isGenerated || sephirite.Rewards.Count == 0))
        {
            yield return null;
        }

        if (isSkippable && !sephirite.isSkipOpenAnimation && EnableSkipGuide)
        {
            skipGuide.SetActive(true);
        }

        // A sephirite flagged to skip its animation goes to Skip one frame after the image fade is
        // turned off. Skip stops all coroutines on this behaviour, so the timed steps below do not
        // play out. On the first sephirite ever opened, isSkippable is false and the full sequence
        // plays.
        if (isSkippable && sephirite.isSkipOpenAnimation)
        {
            showSephirite = false;
            yield return null;
            Skip();
        }

        yield return new WaitForSeconds(0.66f);

        if (startSound)
        {
            startSound.Play();
        }

        sephiriteShakeTrigger.SetValue(true);

        yield return new WaitForSeconds(0.7f);
        showWhiteSephirite = true;
        if(sephirite.type == Sephirite.Type.NORMAL)
        {
            yield return new WaitForSeconds(0.2f);
        }
        else
        {
            yield return new WaitForSeconds(0.6f);
        }
        
        // Shard open
        flashScreen.Flash(new Color(1, 1, 1, 0.05f), 1f, EFlashScreenTImeType.SCALED);
        sephiriteImage.enabled = false;
        sephiriteWhiteImage.enabled = false;

        showSephiriteShards = true;
        foreach (var shard in sephiriteShards)
        {
            shard.enabled = true;
        }

        if (generateItemSound)
        {
            generateItemSound.Play();
        }
        // Icons are built only now, after sephiriteImage is disabled, because CreateRewardIcon
        // returns early while that image is enabled.
        GenerateIcon(sephirite.Rewards);
        isIconGenerated = true;

        int freeDice = openedAvatar.GetCustomStatUnsafe("FREEITEMREROLL");
        SetRerollCount(openedAvatar.rerollDice, freeDice - sephirite.freeRerolledCounter);

        yield return new WaitForSeconds(1.2f);

        // Set pos
        Vector3 beforeAnchorPos = sephiriteParent.position;
        sephiriteParent.anchorMin = sephiriteParent.anchorMax = new Vector2(0.25f, 0.5f);
        sephiriteParent.position = beforeAnchorPos;

        yield return new WaitForSeconds(0.66f);

        zoneMoveLeft = true;

        // Controller, Reward Panel Show
        UI_CharacterStatusPanel statusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        statusPanel.ControlCombine(this);
        statusPanel.Open();

        rerollButtonGroup.gameObject.SetActive(true);

        isSkippable = false;

        // First Sephirite Tutorial
        if (SaveManager.Current.GetBool("SephiriteOpenVeryFirst", true))
        {
            // Awaited, so the rewards stay locked until the popup's 0.7 s sequence has finished.
            yield return TutorialPopup();
        }

        // Skip Select
        if (openedAvatar.GetCustomStat(ECustomStat.GiveUpRewardDice) > 0)
        {
            convertRerollDiceText.text = Loc.Convert(convertRerollDiceString.ToString());
            convertRerollDiceButtonGroup.gameObject.SetActive(true);

            if (SaveManager.Current.GetBool("ShowDiceConvertTutorial", true))
            {
                yield return TutorialPopup_DiceConvert();
            }
        }
        else
        {
            skipSelectText.text = Loc.Convert(skipSelectString.ToString());
            skipSelectButtonGroup.gameObject.SetActive(true);
        }

        // Only at this point can the rewards be clicked, and the skip guide goes away.
        rewardsGroupInteractable = true;
        skipGuide.SetActive(false);
    }

    /// <summary>
    /// Opens the charm tutorial after 0.5 s and marks it as seen 0.2 s later, saving at once; the
    /// flag does not wait for the box to be dismissed.
    /// </summary>
    IEnumerator TutorialPopup()
    {
        yield return new WaitForSeconds(0.5f);
        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(charmTutorialTitle.ToString(),
            charmTutorialImages, charmTutorialTexts);

        yield return new WaitForSeconds(0.2f);
        SaveManager.Current.SetBool("SephiriteOpenVeryFirst", false);
        SaveManager.Save();
    }

    /// <summary>
    /// Follows the same pattern for the dice-convert tutorial and its own save key.
    /// </summary>
    IEnumerator TutorialPopup_DiceConvert()
    {
        yield return new WaitForSeconds(0.5f);
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(convertDiceTitle.ToString(),
            convertDiceImagePrefab, convertDiceTextPrefab);

        yield return new WaitForSeconds(0.2f);
        SaveManager.Current.SetBool("ShowDiceConvertTutorial", false);
        SaveManager.Save();
    }

    // Pick up Reward
    private void HandleSephiriteElementBeginDrag(UI_SephiriteRewardElement rewardElement, PointerEventData pointerEvent)
    {
        // Item is already picked up
        if (currentPickedRewardIdx != -1)
        {
            return;
        }

        // Mouse drags go through UI_NewItemPicker, while left clicks use the controller picker
        // instead.
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(rewardElement);
    }

    /// <summary>
    /// Ending a drag releases the reward from both pickers; placement onto a slot happens in
    /// HandleItemDrop.
    /// </summary>
    private void HandleSephiriteElementEndDrag(UI_SephiriteRewardElement rewardElement, PointerEventData pointerEvent)
    {
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
    }

    private void HandleItemDrop(UI_NewInventoryIcon icon, PointerEventData pointerEvent)
    {
        // Evacuate
        var draggedSefiriteReward =
            UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward;
        // Only a reward held by the mouse picker is placed. Slots with Y of 100 or more accept
        // only Potion items, and any other type is refused without a message.
        if (draggedSefiriteReward)
        {
            if (icon.Y >= 100)
            {
                var e = ItemDatabase.FindItemById(draggedSefiriteReward.reward.entityID);
                if (e.type == EItemType.Potion)
                {
                    AcquireSephiriteRewardByUIElement(draggedSefiriteReward, new ItemPosition(icon.X, icon.Y));
                }
            }
            else
            {
                AcquireSephiriteRewardByUIElement(draggedSefiriteReward, new ItemPosition(icon.X, icon.Y));
            }
        }

        // drag and right click cancel
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
    }

    private void HandleSubBagItemDrop(UI_SubBagIcon icon, PointerEventData pointerEvent)
    {
        // A drop onto a sub-bag slot places the mouse-held reward in column icon.X; the pickers
        // are cleared only when a reward was held.
        var draggedReward = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSephiriteReward;
        if (draggedReward)
        {
            AcquireSephiriteRewardToSubBag(draggedReward, icon.X);
            UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
        }
    }

    /// <summary>
    /// Appends one icon per reward in order, keeping rewardElements aligned with the reward list,
    /// then lays the icons out.
    /// </summary>
    private void GenerateIcon(IEnumerable<SephiriteRewardMetadata> items)
    {
        foreach (var reward in items)
        {
            CreateRewardIcon(-1, reward);
        }

        AlignIcon();
    }

    private void AlignIcon()
    {
        // Spreads the icons evenly on a circle of radius 70 around rewardCenterPosition: with 4
        // rewards the step is 90 degrees, giving angles 0, 90, 180 and 270. With no icons the loop
        // body never runs.
        float angleStep = 360f / rewardElements.Count;
        for (int i = 0; i < rewardElements.Count; i++)
        {
            Vector2 vec = BratavexUtility.GetVector2FromAngle(i * angleStep) * 70f;
            rewardElements[i].rectTransform.anchoredPosition =
                rewardCenterPosition.anchoredPosition + vec;
        }
    }

    /// <summary>
    /// A right click takes the reward at position (-1, -1), but only when neither picker holds a
    /// reward, picked-up item or draggable; otherwise it only cancels the holds. A missing picker
    /// counts as holding nothing.
    /// </summary>
    public void HandleSephiriteElementRightClicked(UI_SephiriteRewardElement rewardElement)
    {
        var controller = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
        var state =
            controller &&
            (controller.CurrentSephiriteReward != null || controller.CurrentPickedUp != null ||
             controller.CurrentDraggable != null);
         var newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();
            var newItemPicker1 =
                newItemPicker &&
                (newItemPicker.CurrentSephiriteReward != null || newItemPicker.CurrentPickedUp != null ||
                 newItemPicker.CurrentDraggable != null);
        if (!state && !newItemPicker1)
        {
            AcquireSephiriteRewardByUIElement(rewardElement, new ItemPosition(-1, -1));
        }
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSephiriteReward(null);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(null);
        // drag and right click cancel

    }
    /// <summary>
    /// Shows the message for 3 s and plays the full-inventory sound only when an event is assigned.
    /// </summary>
    public void PrintInventoryFullMsg()
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullMsg.ToString(), 3f, false);
        if (!inventoryFullSound.IsNull)
        {
            RuntimeManager.PlayOneShot(inventoryFullSound);
        }
    }

    public void PrintInventorySlotAlreadyFullMsg()
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventorySlotAlreadyFullMsg.ToString(), 3f, false);
        if (!inventoryFullSound.IsNull)
        {
            RuntimeManager.PlayOneShot(inventoryFullSound);
        }
    }

    /// <summary>
    /// Checks in order whether the chosen reward may be taken, then sends the choice. With
    /// alreadyUsedByEngraving it sends index -1 at pos with no checks. Each accepted path plays the
    /// select sound, unsubscribes, destroys the icons and then calls SelectSephiriteReward; each
    /// refused path returns with a message or log and leaves the icons in place.
    /// </summary>
    public void AcquireSephiriteRewardByUIElement(UI_SephiriteRewardElement rewardElement, ItemPosition pos, bool alreadyUsedByEngraving = false)
    {
        if (alreadyUsedByEngraving)
        {
            openedAvatar.SelectSephiriteReward(sephirite, -1, pos);
            return;
        }

        // The icon's list position doubles as the reward index, which relies on rewardElements
        // being index-aligned with sephirite.Rewards.
        var elementIdx = rewardElements.IndexOf(rewardElement);
        var item = ItemDatabase.FindItemById(sephirite.Rewards[elementIdx].entityID);

        // grant the UNIQUE EFFECT when the equipped active item of player have connected unique item...
        if (item.type == EItemType.Charm && item.resourcePrefab &&
            item.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm) && charm.isUniqueEffect &&
            charm.connectedUniqueItems.Count > 0)
        {
            var hasconnectedUniqueItem = false;
            foreach (var uniqueItem in charm.connectedUniqueItems)
            {
                if (openedAvatar.Inventory.HasItem(uniqueItem, out _, out _, out _))
                {
                    hasconnectedUniqueItem = true;
                    UIManager.Instance.GetElement<UI_SystemMessage>()
                        .Open(Loc.Convert(dropConnectedUniqueItemMessage.ToString(), "ITEMNAME", uniqueItem.Name), 2f, false);
                    break;
                }
            }

            if (hasconnectedUniqueItem)
            {
                return;
            }
        }

        // With unique pairs active, a charm the avatar already owns is accepted only while it can
        // still level: it needs a maxLevel above 0 and, when the stored Enchant value parses, a
        // level below maxLevel. Example: maxLevel 3 with Enchant "2" is accepted and with "3" is
        // refused; an unparsable value is accepted.
        if (openedAvatar.Inventory.uniquePairCount > 0 && item.type == EItemType.Charm)
        {
            if (openedAvatar.Inventory.HasItem(item, out var itemPosX, out var itemPosY, out _))
            {
                var targetItem = openedAvatar.Inventory.FindItem(itemPosX, itemPosY);
                if (targetItem.Charm != null)
                {
                    if (targetItem.Charm.maxLevel > 0)
                    {
                        if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(targetItem.InstanceID, "Enchant"), out var enchantLevel))
                        {
                            if (enchantLevel < targetItem.Charm.maxLevel)
                            {
                                if (selectSound)
                                {
                                    selectSound.Play();
                                }

                                ClearSephiriteCallback();
                                ClearRewardIcon();
                                openedAvatar.SelectSephiriteReward(sephirite, elementIdx, pos);
                            }
                            else
                            {
                                UIManager.Instance.GetElement<UI_SystemMessage>()
                                    .Open(Loc.Convert(uniquePairLevelOver.ToString(), "ITEMNAME", item.Name), 3f, false);
                                return;
                            }
                        }
                        else
                        {
                            if (selectSound)
                            {
                                selectSound.Play();
                            }

                            ClearSephiriteCallback();
                            ClearRewardIcon();
                            openedAvatar.SelectSephiriteReward(sephirite, elementIdx, pos);
                        }
                    }
                    else
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>()
                            .Open(Loc.Convert(uniquePairLevelOver.ToString(), "ITEMNAME", item.Name), 3f, false);
                        return;
                    }
                }
                else
                {
                    Debug.LogError($"Charm is null : pos = {itemPosX}, {itemPosY}");
                }

                return;
            }

            // no paired charm yet: needs an empty slot
            bool hasEmptyCharmSlot = false;
            if (openedAvatar.Inventory.GetEmptySlotCount(item.type) > 0)
            {
                hasEmptyCharmSlot = true;
            }

            if (!hasEmptyCharmSlot)
            {
                Debug.LogError("Inventory Full, Sephirite Reward : " + item.Name);
                PrintInventoryFullMsg();

                return;
            }

            if (selectSound)
            {
                selectSound.Play();
            }

            ClearSephiriteCallback();
            ClearRewardIcon();
            openedAvatar.SelectSephiriteReward(sephirite, elementIdx, pos);
            return;
        }
        // if able to equip...
        bool hasEmptySlot = false;
        var maxStackCount = ItemDatabase.MaxStackCount(item.type);

        // Stackable types (max above 1) fit when an owned stack is below the maximum or, if the
        // item is not owned, when a free slot exists; a full owned stack is refused even if free
        // slots remain. Non-stackable types need a free slot. Example: a max of 5 with a stack of
        // 5 shows the full message.
        if (maxStackCount > 1)
        {
            // if have same item, it must still be stackable...
            if (openedAvatar.Inventory.HasItem(item, out _, out _, out var stackCount))
            {
                if (stackCount < maxStackCount)
                {
                    hasEmptySlot = true;
                }
            }
            else if (openedAvatar.Inventory.GetEmptySlotCount(item.type) > 0)
            {
                hasEmptySlot = true;
            }
        }
        else if (openedAvatar.Inventory.GetEmptySlotCount(item.type) > 0)
        {
            hasEmptySlot = true;
        }

        if (!hasEmptySlot)
        {
            Debug.LogError("Inventory Full, Sephirite Reward : " + item.Name);
            PrintInventoryFullMsg();

            return;
        }

        // Rewards whose unique effect the inventory already provides are refused.
        if (openedAvatar.Inventory.TryGetUniqueEffect(item, out _))
        {
            UIManager.Instance.GetElement<UI_SystemMessage>()
                .Open(Loc.Convert(dropUniqueItemMessage.ToString(), "ITEMNAME", item.Name), 2f, false);
            Debug.LogError("Unique Effect Overlapped, Sephirite Reward : " + item.Name);

            return;
        }

        // A unique-effect charm that is already owned is also refused.
        if (item.type == EItemType.Charm && item.resourcePrefab &&
            item.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm2) && charm2.isUniqueEffect &&
            openedAvatar.Inventory.HasItem(item, out _, out _, out _))
        {
            UIManager.Instance.GetElement<UI_SystemMessage>()
                .Open(Loc.Convert(dropUniqueItemMessage.ToString(), "ITEMNAME", item.Name), 2f, false);
            return;
        }

        if (selectSound)
        {
            selectSound.Play();
        }

        ClearSephiriteCallback();
        ClearRewardIcon();
        openedAvatar.SelectSephiriteReward(sephirite, elementIdx, pos);
    }

    /// <summary>
    /// Places a reward in sub-bag column subBagX after range checks on the icon index and the
    /// column. A stackable item already held in the main inventory or the sub bag is refused when
    /// one more would exceed the maximum, unless the inventory allows unlimited stacks; for
    /// example, a max of 3 with 3 held gives 4 &gt; 3 and is refused. Anything else needs the
    /// column itself to be empty.
    /// </summary>
    public void AcquireSephiriteRewardToSubBag(UI_SephiriteRewardElement rewardElement, sbyte subBagX)
    {
        var elementIdx = rewardElements.IndexOf(rewardElement);
        if (elementIdx < 0 || elementIdx >= sephirite.Rewards.Count)
        {
            return;
        }

        var item = ItemDatabase.FindItemById(sephirite.Rewards[elementIdx].entityID);
        if(!item) return;

        if (subBagX < 0 || subBagX >= openedAvatar.Inventory.numberOfSubBagStorage)
        {
            return;
        }

        var maxStackCount = ItemDatabase.MaxStackCount(item.type);

        if (maxStackCount > 1 && openedAvatar.Inventory.HasItem(item, out var itemPosY, out var itemPosX, out var stackCount))
        {
            if (!openedAvatar.Inventory.UnlimitedStackCount && stackCount + 1 > maxStackCount)
            {
                PrintInventoryFullMsg();
                return;
            }
        }
        else if (maxStackCount > 1 && openedAvatar.Inventory.TryGetSubBagItem(item.id, out _, out var existingItem))
        {
            if (!openedAvatar.Inventory.UnlimitedStackCount && existingItem.quantity + 1 > maxStackCount)
            {
                PrintInventoryFullMsg();
                return;
            }
        }
        else
        {
            if (openedAvatar.Inventory.subBagMatrix.ContainsKey(subBagX))
            {
                PrintInventorySlotAlreadyFullMsg();
                return;
            }
        }

        if (selectSound)
        {
            selectSound.Play();
        }

        ClearSephiriteCallback();
        ClearRewardIcon();
        openedAvatar.SelectSephiriteRewardToSubBag(sephirite, elementIdx, subBagX);
    }

    /// <summary>
    /// A left click hands the icon to the controller picker rather than the mouse picker.
    /// </summary>
    private void HandleSephiriteElementLeftClicked(UI_SephiriteRewardElement element)
    {
        Debug.Log("Left Click : Item Pick");
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSephiriteReward(element);
    }

    /// <summary>
    /// Rebuilds the panel for a new sephirite sent by the local avatar, keeping openedAvatar and
    /// taking its LevelController. A null sephirite closes the panel, and any exception closes it
    /// and shows a fixed retry message.
    /// </summary>
    private void HandleSephiriteUIReopen(Sephirite sephirite)
    {
        try
        {
            if (!sephirite)
            {
                this.Close();
                return;
            }

            ClearRewardIcon();
            SetSephirite(sephirite, openedAvatar, openedAvatar.GetComponent<LevelController>());
            // Creates nothing while sephiriteImage is still enabled, since CreateRewardIcon
            // returns early in that case.
            GenerateIcon(sephirite.Rewards);
        }
        catch (System.Exception e)
        {
            Debug.LogError("HandleSephiriteUIReopen Error : " + e.Message);
            this.Close();
            UIManager.Instance.GetElement<UI_SystemMessage>().Open("Failed to open reward UI. Please try again.", 3f, false);
        }
    }

    /// <summary>
    /// Removes the three subscriptions made in SetSephirite; does nothing when no sephirite is
    /// stored.
    /// </summary>
    private void ClearSephiriteCallback()
    {
        if (!sephirite) return;
        sephirite.rewards.Callback -= UpdateIcon;
        sephirite.OnFreeRerollCountChanged -= HandleFreeRerollCountChanged;
        sephirite.OnRotationChangedClientside -= HandleRotationChanged;
    }

    /// <summary>
    /// Builds one icon for a reward, inserted at idx or appended when idx is -1, and creates
    /// nothing while the sephirite image is still shown.
    /// </summary>
    private void CreateRewardIcon(int idx, SephiriteRewardMetadata reward)
    {
        if (sephiriteImage.enabled)
        {
            return;
        }

        var item = ItemDatabase.FindItemById(reward.entityID);
        bool isOverlapped = false;
        var needUniqueEffectCombinedPair = openedAvatar.Inventory.uniquePairCount > 0;
        var getUniqueEffect = true;
        // getUniqueEffect stays true unless the hard-mode OVERLAPITEMCOMBO value exists and is
        // above 0.
        if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("OVERLAPITEMCOMBO", out var overlapItemCombo))
        {
            getUniqueEffect = overlapItemCombo <= 0;
        }

        // A reward is marked as overlapped when any owned charm shares a category with it. If that
        // charm is the same item, and overlap combos are on, it has a unique effect, or unique
        // pairs are active, the mark is cleared and the scan stops, so later charms are not
        // checked.
        foreach (var ownInstance in playerAvatar.Inventory.inventoryMatrix.Values)
        {
            if (ownInstance == null)
            {
                continue;
            }

            var resultEntity = ItemDatabase.FindItemById(ownInstance.EntityID);
            if (resultEntity.type == EItemType.Charm)
            {
                bool hasSameEffectItem = false;
                foreach (string category in resultEntity.categories)
                {
                    if (item.categories.Contains(category))
                    {
                        hasSameEffectItem = true;
                        isOverlapped = true;
                        break;
                    }
                }

                if (hasSameEffectItem && item == resultEntity)
                {
                    if (item && item.resourcePrefab &&
                        item.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm2))
                    {
                        if ((!getUniqueEffect || charm2.isUniqueEffect) || needUniqueEffectCombinedPair)
                        {
                            isOverlapped = false;
                            break;
                        }
                    }
                }
            }
        }

        var element = Instantiate(rewardPrefab, rewardZone);
        element.Initialize(sephirite, isOverlapped, reward);
        // Spawns at the sephirite image's position; AlignIcon then moves it onto the ring.
        element.transform.position = sephiriteImage.transform.position;
        element.OnBeginDragged += HandleSephiriteElementBeginDrag;
        element.OnEndDragged += HandleSephiriteElementEndDrag;
        element.OnRightClicked += HandleSephiriteElementRightClicked;
        element.OnLeftClicked += HandleSephiriteElementLeftClicked;

        // Insertion at idx keeps the icon list in the same order as the reward list.
        if (idx == -1)
        {
            rewardElements.Add(element);
        }
        else
        {
            rewardElements.Insert(idx, element);
        }

        if (openedAvatar)
        {
            // When unique pairs are active and the avatar already owns this charm, the icon shows
            // the pair image tied to the owned instance.
            if (needUniqueEffectCombinedPair && item && item.type == EItemType.Charm &&
                openedAvatar.Inventory.HasItem(item, out var x, out var y, out _))
            {
                var charm = openedAvatar.Inventory.FindItem(x, y);
                element.SetPairImage(true, charm.InstanceID);
            }

            // The favourite mark comes from a per-item save key, which defaults to off.
            if (SaveManager.Current.GetBool($"Item_Favorite_{item.id}", false))
            {
                element.SetFavorite(true);
            }
        }
    }

    /// <summary>
    /// Unhooks and destroys one icon; icons after it shift down one index.
    /// </summary>
    private void DestroyRewardIcon(int idx)
    {
        rewardElements[idx].OnBeginDragged -= HandleSephiriteElementBeginDrag;
        rewardElements[idx].OnEndDragged -= HandleSephiriteElementEndDrag;
        rewardElements[idx].OnLeftClicked -= HandleSephiriteElementLeftClicked;
        rewardElements[idx].OnRightClicked -= HandleSephiriteElementRightClicked;
        Destroy(rewardElements[idx].gameObject);
        rewardElements.RemoveAt(idx);
    }

    /// <summary>
    /// Unhooks every handler before destroying each icon, then empties the list; each accepted
    /// selection runs this before sending its choice.
    /// </summary>
    private void ClearRewardIcon()
    {
        foreach (var e in rewardElements)
        {
            e.OnBeginDragged -= HandleSephiriteElementBeginDrag;
            e.OnEndDragged -= HandleSephiriteElementEndDrag;
            e.OnLeftClicked -= HandleSephiriteElementLeftClicked;
            e.OnRightClicked -= HandleSephiriteElementRightClicked;
            Destroy(e.gameObject);
        }

        rewardElements.Clear();
    }

    /// <summary>
    /// The event value is the number of free rerolls already used, so the remaining count is the
    /// FREEITEMREROLL stat minus that value.
    /// </summary>
    private void HandleFreeRerollCountChanged(int freeRerolledCount)
    {
        int freeDice = openedAvatar.GetCustomStatUnsafe("FREEITEMREROLL");
        SetRerollCount(openedAvatar.rerollDice, freeDice - freeRerolledCount);
    }

    /// <summary>
    /// The die count comes from the event, while used free rerolls are still read from the stored
    /// sephirite.
    /// </summary>
    private void HandleDiceValueChanged(int diceCount)
    {
        int freeDice = openedAvatar.GetCustomStatUnsafe("FREEITEMREROLL");
        SetRerollCount(diceCount, freeDice - sephirite.freeRerolledCounter);
    }

    /// <summary>
    /// Free rerolls take priority in the text: with any left, the die icon is hidden and the free
    /// count shown; otherwise the die count is shown. The button is usable when either count is
    /// above 0. When both are 0 or below, it is dimmed to 0.5 if the avatar can hold reroll dice at
    /// all, and hidden at alpha 0 otherwise. Example: 0 dice, 0 free and maxRerollDice 3 give a
    /// dimmed, disabled button.
    /// </summary>
    private void SetRerollCount(int dice, int freeDice)
    {
        if (freeDice > 0)
        {
            rerollButtonDiceImage.SetActive(false);
            rerollGuideText.text = Loc.Convert(rerollGuideStringFree.ToString(), "REROLL", freeDice.ToString());
        }
        else
        {
            rerollButtonDiceImage.SetActive(true);
            rerollGuideText.text = Loc.Convert(rerollGuideString.ToString(), "REROLL", dice.ToString());
        }

        rerollButtonGroup.interactable = (dice > 0 || freeDice > 0);
        if (dice > 0 || freeDice > 0)
        {
            rerollButtonGroup.alpha = 1f;
        }
        else
        {
            if (openedAvatar.maxRerollDice > 0)
            {
                rerollButtonGroup.alpha = 0.5f;
            }
            else
            {
                rerollButtonGroup.alpha = 0f;
            }
        }
    }
}
