/*
 * Shows the end-of-run screen, settles the run's sapphire, saves, records a session analytics
 * event and returns players to the title or restarts. OnOpened runs first: it reads the victory
 * type, clears the run save, moves earned sapphire into the owned total, caches dimension-pocket
 * charms and, on the server, sends analytics. Update then waits out a delay, plays the sound for
 * the open type, starts GameOverShopCoroutine and saves, and fades the panel in. The coroutine
 * reveals title, time, level and place, then waits for Update to finish the sapphire count-up
 * before enabling buttons. Save begin and end events lock the leave button and mark the settlement
 * done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

using FMODUnity;

using PelvaRex;

using Mirror;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using static DungeonManager;

/// <summary>
/// Connect must be called with the player object before the panel opens, because OnOpened reads
/// levelController and playerLocalDataStorage outside any null guard.
/// </summary>
public class UI_GameOverLabel: UIBase, IUIPlayerSettable
{
    /// <summary>
    /// openType is compared against these; the values 0, 4 and 5 are used as bare literals in
    /// Update and GameOverShopCoroutine.
    /// </summary>
    public const int TRUE_CLEAR = 1;
    public const int FAKE_FAIL = 2;
    public const int FAKE_CLEAR = 3;
    public const int C5_ESCAPE = 6;
    /// <summary>
    /// Gates the open step in Update for every open type except TRUE_CLEAR, which opens on the
    /// first frame. OnOpened resets it with SetTimer(0).
    /// </summary>
    private Timer delayOpenTimer = new Timer(2f, false, false);


    public UI_DimensionPocketPanel dimensionPocketPanel;

    public CanvasGroup canvasGroup;
    public StudioEventEmitter defeatOpenSoundEvent;
    public StudioEventEmitter clearOpenSoundEvent;
    public StudioEventEmitter clear2OpenSoundEvent;
    public StudioEventEmitter clear3OpenSoundEvent;
    public StudioEventEmitter clearC5OpenSoundEvent;
    public StudioEventEmitter clearC5EscapeOpenSoundEvent;
    public StudioEventEmitter returnFxSoundEvent;
    /// <summary>
    /// False from OnOpened until Update has run the open step once. After that Update only fades
    /// the canvas in, so the coroutine, sound and save happen once per opening.
    /// </summary>
    private bool delayOpen;
    /// <summary>
    /// Copied from DungeonManager.victoryType in OnOpened. It picks the open sound, the title label
    /// and whether hardModeClearIcon shows, and is sent as end_type in analytics.
    /// </summary>
    public int openType = 0;

    [Header("Buttons")]
    public UI_BratavexButton button;
    public GameObject statisticsButton;
    public GameObject treeShopButton;
    public GameObject hardModeInfoButton;
    [Header("Tree Shop")]
    public LocalizedString noTreeShopOnClient = new("UI_GameOver_NoTreeShopOnClient");

    [Header("Sapphire Display2 - Animation ")]
    public RectTransform[] sapphireAnimationEarnedObjects = new RectTransform[0];

    /// <summary>
    /// Set between SaveManager.OnSaveBegin and OnSaveEnd. GoToTitle returns early while it is true.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Set in OnOpened after the sapphire is moved into the owned total. The next completed save
    /// then marks runSapphireSettled, and OnClosed clears it so a later save does not.
    /// </summary>
    private bool settlementAwaitingSave;
    /// <summary>
    /// Becomes true only at the end of GameOverShopCoroutine, after the sapphire animation, and is
    /// reset in OnOpened.
    /// </summary>
    private bool isReadyStatsPanel;

    public bool IsReadyStatsPanel => isReadyStatsPanel;

    public RectTransform titleLabel_Defeat;
    public RectTransform titleLabel_Defeat2;
    public RectTransform titleLabel_Clear;
    public RectTransform titleLabel_Clear2;
    public RectTransform titleLabel_Clear3;
    public RectTransform titleLabel_ClearC5;
    public RectTransform titleLabel_ClearC5Escape;

    [Header("Player Image")]
    public Image playerImage;

    [Header("Game Over Fx Animator")]
    public SimpleAnimator2D_UI gameOverFxAnimator;
    public SimpleAnimator2D_UI gameOverFxAnimator_C5;

    public TextMeshProUGUI sapphireAnimationValueText;
    public TextMeshProUGUI levelAnimationValueText;
    public TextMeshProUGUI addedSapphireValueText;

    /// <summary>
    /// Sapphire earned this run, from CalculateRunEarnedSapphire. It is the start of the earned
    /// count-down and the size of the owned count-up.
    /// </summary>
    private int earnedSapphireAnimationValue;
    private int currentEarnedSapphireAnimationValue;

    /// <summary>
    /// Owned sapphire before this run's settlement: sapphire minus sapphireUseInRun, read in
    /// OnOpened before those fields change.
    /// </summary>
    private int ownedSapphireAnimationValue;
    private int currentOwnedSapphireAnimationValue;

    /// <summary>
    /// Phase 0 means idle, 1 means counting in Update and 2 means done. The coroutine sets 1 and
    /// waits for Update to reach 2.
    /// </summary>
    private int startSapphireAnimationPhase;
    /// <summary>
    /// Runs from 0 to 1 as the Lerp factor for both counters during phase 1.
    /// </summary>
    private float sapphireAnimationTimer;

    [Header("Game Result Info")]
    public TextMeshProUGUI placeNameText;
    public TextMeshProUGUI timeText;
    public TextMeshProUGUI levelText;
    public GameObject hardModeInfo;
    public GameObject hardModeClearIcon;
    public TextMeshProUGUI hardModeStageText;

    [Header("HUD Buttons Panel")]
    public UI_HUDMenu hudButtons;

    [Header("Game Entities")]
    public RaceEntity firstDeath;
    public RaceEntity normalGame;
    /// <summary>
    /// Computed only on the server in OnOpened. When true, the coroutine skips the title label and
    /// restarts the game instead of showing results.
    /// </summary>
    private bool firstDeathCutScene;

    public LocalizedString leaveText = new("UI_GameOverPanel_GoBack");
    [Header("Leave Button")]
    public TextMeshProUGUI leaveButtonText;
    /// <summary>
    /// Each time it fires, Update recounts players whose readyToLeave is set and refreshes the
    /// leave button text.
    /// </summary>
    public Timer leaveTextTimer = new (0.4f);

    [Header("Cached Data")]
    public int cachedDimensionPocketStorage;
    public List<ItemMetadata> cachedDimensionPocketItem = new();

    /// <summary>
    /// Snapshot taken in OnOpened and shown by the coroutine as "level (exp)".
    /// </summary>
    public int playerLevel;
    public int playerExp;

    private PlayerSpawner playerSpawner;
    private PlayerAvatar playerAvatar;
    private PlayerLocalDataStorage playerLocalDataStorage;
    private LevelController levelController;

    /// <summary>
    /// Filled in OnOpened from the current floor. GameOverShopCoroutine later uses it to find the
    /// stage's display name, so OnOpened must run first.
    /// </summary>
    private string stageName = "";

    /// <summary>
    /// True only while this panel has turned CombatManager.PeaceMode on. OnClosed and OnDestroy
    /// then turn it off only when this panel set it.
    /// </summary>
    private bool peace;

    protected override void Awake()
    {
        base.Awake();
        // Both handlers stay subscribed for the object's lifetime, so saves started elsewhere also
        // lock the leave button.
        SaveManager.OnSaveBegin += HandleSaveBegin;
        SaveManager.OnSaveEnd += HandleSaveEnd;
    }

    /// <summary>
    /// Unsubscribes the static save events so they do not keep calling a destroyed panel. It also
    /// lifts peace mode if the panel is destroyed while still open.
    /// </summary>
    private void OnDestroy()
    {
        SaveManager.OnSaveBegin -= HandleSaveBegin;
        SaveManager.OnSaveEnd -= HandleSaveEnd;

        if (peace)
        {
            peace = false;

            // The CombatManager may already be gone during teardown, so it is checked before
            // PeaceMode is reset.
            if (CombatManager.Instance != null)
                CombatManager.Instance.PeaceMode = false;
        }
    }

    /// <summary>
    /// Caches the player's components that OnOpened, Update and GoToTitle read. It also passes the
    /// player object on to the HUD menu.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerLocalDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        levelController = playerObject.GetComponent<LevelController>();

        hudButtons.Connect(playerObject);
    }

    /// <summary>
    /// Drops the cached player components. Update's null checks then skip the ready count and the
    /// phase-2 sapphire read.
    /// </summary>
    public void Disconnect()
    {
        playerSpawner = null;
        playerAvatar = null;
        levelController = null;
        playerLocalDataStorage = null;

        hudButtons.Disconnect();
    }

    /// <summary>
    /// Run reward is (level - 1) plus sapphire picked up in the run, then raised by the
    /// SAPPHIREBONUS percent rounded up. For example, level 8 with 12 picked up gives 19, and a 25%
    /// bonus adds ceil(4.75) = 5, for 24. It returns 0 without a level controller or spawner.
    /// </summary>
    public static int CalculateRunEarnedSapphire(LevelController levelController, PlayerSpawner playerSpawner, PlayerAvatar playerAvatar)
    {
        if (levelController == null || playerSpawner == null)
            return 0;

        int baseSapphire = (levelController.currentLevel - 1) + playerSpawner.sapphireInRun;
        // The Unity bool check skips the bonus when there is no avatar or it has been destroyed. A
        // bonus of 0 or less adds nothing.
        if (playerAvatar && playerAvatar.GetCustomStatUnsafe("SAPPHIREBONUS") > 0)
        {
            int sapphireBonus = playerAvatar.GetCustomStatUnsafe("SAPPHIREBONUS");
            int bonusSapphire = Mathf.CeilToInt(baseSapphire * sapphireBonus / 100f);
            baseSapphire += bonusSapphire;
        }

        return baseSapphire;
    }

    /// <summary>
    /// Drives three things each frame: the ready-to-leave counter, the sapphire count animation,
    /// and the delayed open followed by the fade-in.
    /// </summary>
    private void Update()
    {
        if (leaveTextTimer.Update(Time.deltaTime))
        {
            int readyLeaveCount = 0;
            foreach (var spawner in PlayerSpawner.MultiplayerList)
            {
                // Spawners or their data storage can be missing while players disconnect, so those
                // entries are left out of the count.
                if (spawner == null) continue;
                if (spawner.LocalDataStorage == null) continue;

                if (spawner.LocalDataStorage.readyToLeave)
                    readyLeaveCount++;
            }
            UpdateLeaveCount(readyLeaveCount);
        }

        //Small delay to play animation so the player can see the awarded sapphire. 
        if(startSapphireAnimationPhase == 1)
        {
            // At 2.3 per second the factor reaches 1 after about 0.43 s. It is clamped to 1 on the
            // frame phase 2 is set, so both counters land on their end values.
            sapphireAnimationTimer += Time.deltaTime * 2.3f;
            if (sapphireAnimationTimer > 1) 
            { 
                startSapphireAnimationPhase = 2;
                sapphireAnimationTimer = 1f;
            }

            // Earned counts down to 0 while owned counts up by the same amount. With 10 earned and
            // 50 owned, a factor of 0.5 shows 5 and 55.
            currentEarnedSapphireAnimationValue = Mathf.RoundToInt(Mathf.Lerp(earnedSapphireAnimationValue, 0, sapphireAnimationTimer));
            currentOwnedSapphireAnimationValue = Mathf.RoundToInt(Mathf.Lerp(ownedSapphireAnimationValue, ownedSapphireAnimationValue + earnedSapphireAnimationValue, sapphireAnimationTimer));
        }
        else if (startSapphireAnimationPhase == 2)
        {
            // In phase 2 the owned display snaps to the stored sapphire value instead of the
            // animated sum.
            if (playerLocalDataStorage != null)
                currentOwnedSapphireAnimationValue = playerLocalDataStorage.sapphire;

            // The label keeps the pre-bonus earned amount and shows the bonus percent beside it
            // when the avatar has a positive SAPPHIREBONUS.
            if (playerAvatar && playerAvatar.GetCustomStatUnsafe("SAPPHIREBONUS") > 0)
            {
                int sapphireBonus = playerAvatar.GetCustomStatUnsafe("SAPPHIREBONUS");
                addedSapphireValueText.text = $"(+{earnedSapphireAnimationValue}) <color=#00ffff>+{sapphireBonus}%</color>";
            }
            else
            {
                addedSapphireValueText.text = $"(+{earnedSapphireAnimationValue})";
            }
        }
        // Both labels are rewritten every frame, so in phase 0 they show the values OnOpened set.
        levelAnimationValueText.text = currentEarnedSapphireAnimationValue.ToString();
        sapphireAnimationValueText.text = currentOwnedSapphireAnimationValue.ToString();

        if (!delayOpen)
        {
            delayOpenTimer.Update(Time.deltaTime);
            // TRUE_CLEAR opens immediately; the other types wait for delayOpenTimer.Check().
            if (openType == TRUE_CLEAR || delayOpenTimer.Check())
            {
                StartCoroutine(GameOverShopCoroutine());

                // Each open type has its own emitter, and each emitter is optional. Types 0 and
                // FAKE_FAIL, and any value not listed, fall through to the defeat sound.
                if (openType == TRUE_CLEAR)
                {
                    if (clearOpenSoundEvent)
                        clearOpenSoundEvent.Play();
                }
                else if (openType == FAKE_CLEAR)
                {
                    if (clear2OpenSoundEvent)
                        clear2OpenSoundEvent.Play();
                }
                else if (openType == 4)
                {
                    if (clear3OpenSoundEvent)
                        clear3OpenSoundEvent.Play();
                }
                else if (openType == 5)
                {
                    if (clearC5OpenSoundEvent)
                        clearC5OpenSoundEvent.Play();
                }
                else if (openType == C5_ESCAPE)
                {
                    if (clearC5EscapeOpenSoundEvent)
                        clearC5EscapeOpenSoundEvent.Play();
                }
                else
                {
                    if (defeatOpenSoundEvent)
                        defeatOpenSoundEvent.Play();
                }

                // The save runs after OnOpened has written sapphire, death count and pocket items
                // into SaveManager.Current. Its begin and end events lock the button and then
                // settle the run sapphire.
                SaveManager.Save(true, false);
                // Setting this stops the open step from repeating; later frames only fade in.
                delayOpen = true;
            }
        }
        else
        {
            // Alpha rises by deltaTime, so the panel goes from 0 to fully visible in about one
            // second and is clamped at 1.
            canvasGroup.alpha = canvasGroup.alpha + Time.deltaTime;
            if (canvasGroup.alpha >= 1) canvasGroup.alpha = 1;
        }
    }

    /// <summary>
    /// Resets the panel for a new result and settles the run into the save data. Each risky part is
    /// wrapped in its own try block so a failure does not stop the rest, and analytics is sent
    /// last.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();

        // Read on every open, so the type comes from the dungeon state at the moment the panel
        // opens.
        openType = DungeonManager.Instance.victoryType;

        // Clearing this lets GoToTitle act again for this opening.
        leaving = false;
        Debug.Log("Open Game Over Label");

        // The local ready flag is cleared on open so a stale ready state does not count toward
        // leaving.
        if (NetworkClient.active && playerLocalDataStorage != null)
            playerLocalDataStorage.NetworkreadyToLeave = false;

        UpdateLeaveCount(0);

        // Clearing the flag here keeps it false until the coroutine finishes the sapphire
        // animation.
        isReadyStatsPanel = false; // <--- Analytics
        hudButtons.gameObject.SetActive(false);

        try
        {
            // Set to -1 first so "LastWeapon" stays -1 when there is no weapon controller or no
            // current weapon.
            SaveManager.Current.SetInt("LastWeapon", -1);

            WeaponControllerSimple weaponController = playerAvatar.GetComponent<WeaponControllerSimple>();
            if (weaponController)
            {
                WeaponSimple currentWeapon = weaponController.currentWeapon;
                if (currentWeapon)
                    SaveManager.Current.SetInt("LastWeapon", currentWeapon.entityId);
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Error restoring player last info: " + ex.Message);
        }

        // Delete current run save.
        Debug.Log("Delete Current Run Save File");
        // The current run's save is disabled and its file deleted, so the ended run is not kept as
        // a save.
        SaveData currentRun = SaveManager.CurrentRun;
        if (currentRun != null)
        {
            currentRun.enableSave = false;
            SaveManager.DeleteFile(currentRun.BindedFileName, true);
        }

        // Initialize invite.
        SteamInvitation.ClearLastSession();

        // First Death.
        if (NetworkServer.active)
        {
            // Shown only when neither the towntree portal switch nor the chapter 1 clear switch is
            // set. Clients keep their previous value.
            firstDeathCutScene = !SwitchManager.GetDestinySwitch("EnableTowntreePortal", false)
                && !SwitchManager.GetDestinySwitch("Chapter1Clear", false);
        }

        Debug.Log("Stop BGM");
        SoundManager.Instance.StopBGM();

        // PeaceMode is turned on only when this panel has not already done it, and the peace flag
        // records ownership for OnClosed.
        if (!peace)
        {
            peace = true;

            CombatManager.Instance.PeaceMode = true;
        }

        isSaving = false;

        Debug.Log("Set UI");
        // The panel starts transparent and hidden behind its buttons and labels; Update fades it
        // in once the open step runs.
        canvasGroup.alpha = 0;
        delayOpen = false;

        // Restarts the open delay, so a reopened panel waits again before the coroutine starts.
        delayOpenTimer.SetTimer(0);
        // No default selection until the coroutine enables the leave button.
        defaultSelectable = null;
        button.gameObject.SetActive(false);
        button.interactable = true;

        treeShopButton.gameObject.SetActive(false);
        statisticsButton.gameObject.SetActive(false);
        hardModeInfoButton.gameObject.SetActive(false);

        titleLabel_Defeat.gameObject.SetActive(false);
        titleLabel_Defeat2.gameObject.SetActive(false);
        titleLabel_Clear.gameObject.SetActive(false);
        titleLabel_Clear2.gameObject.SetActive(false);
        titleLabel_Clear3.gameObject.SetActive(false);

        if (titleLabel_ClearC5)
            titleLabel_ClearC5.gameObject.SetActive(false);

        if (titleLabel_ClearC5Escape)
            titleLabel_ClearC5Escape.gameObject.SetActive(false);

        // Every title label and both FX animators start hidden. The coroutine picks the title, and
        // ClickRestartButton picks the FX.
        playerImage.gameObject.SetActive(true);

        if (gameOverFxAnimator)
        {
            gameOverFxAnimator.enabled = false;
            gameOverFxAnimator.ResetAnimation();
            gameOverFxAnimator.gameObject.SetActive(false);
        }

        if (gameOverFxAnimator_C5)
        {
            gameOverFxAnimator_C5.enabled = false;
            gameOverFxAnimator_C5.ResetAnimation();
            gameOverFxAnimator_C5.gameObject.SetActive(false);
        }

        // Computed before the spawner's sapphireInRun is cleared below, so the run reward is still
        // complete.
        int RunEarnedSapphire = CalculateRunEarnedSapphire(levelController, playerSpawner, playerAvatar);
        earnedSapphireAnimationValue = RunEarnedSapphire;
        currentEarnedSapphireAnimationValue = earnedSapphireAnimationValue;
        // The owned baseline is read before the stored sapphire fields are changed, so the
        // count-up starts from the pre-run value.
        ownedSapphireAnimationValue = playerLocalDataStorage.sapphire - playerLocalDataStorage.sapphireUseInRun;
        currentOwnedSapphireAnimationValue = ownedSapphireAnimationValue;
        levelAnimationValueText.text = currentEarnedSapphireAnimationValue.ToString();
        sapphireAnimationValueText.text = currentOwnedSapphireAnimationValue.ToString();
        addedSapphireValueText.text = "";
        sapphireAnimationTimer = 0;
        startSapphireAnimationPhase = 0;

        // Level and exp are captured now because the coroutine shows them seconds later.
        playerLevel = levelController.currentLevel;
        playerExp = levelController.currentExp;

        foreach (var item in sapphireAnimationEarnedObjects)
            item.gameObject.SetActive(false);

        try
        {
            // Increments the networked death count, then stores the new value in the save.
            playerLocalDataStorage.NetworkdeathCount = (short)(playerLocalDataStorage.deathCount + 1); 
            SaveManager.Current.SetInt("DeathCount", playerLocalDataStorage.deathCount);

            //For Preset Selector Option. 
            if (!SaveManager.Current.GetBool("PresetSelectorDeathCheck",false))
            {
                // "PresetSelectorDeathCheck" is set once, on the first death after both the
                // RebuildHomeClear switch and at least one "TreeShopItem_14" purchase exist, and
                // is never cleared here.
                if(SwitchManager.GetDestinySwitch("RebuildHomeClear", false) && SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount", 0) > 0)
                {
                    SaveManager.Current.SetBool("PresetSelectorDeathCheck", true);
                }
            }
            Debug.Log("Save Game Over Data");

            playerLocalDataStorage.Networksapphire = playerLocalDataStorage.sapphire + RunEarnedSapphire;
            // The run pickup counter is cleared so the next run starts from zero.
            playerSpawner.NetworksapphireInRun = 0;
            playerLocalDataStorage.Networksapphire = playerLocalDataStorage.sapphire - playerLocalDataStorage.sapphireUseInRun;
            playerLocalDataStorage.sapphireUseInRun = 0;
            // Marks that the coming save carries this settlement; HandleSaveEnd turns it into
            // runSapphireSettled.
            settlementAwaitingSave = true;
            SaveManager.Current.SetInt("Sapphire", playerLocalDataStorage.sapphire);

            // The pocket count is reset before SavePocketDimensionItem writes the player's pocket
            // items into the current save.
            SaveManager.Current.SetInt("PlayerDimensionPocketCount", 0);
            playerLocalDataStorage.SavePocketDimensionItem(SaveManager.Current);
            cachedDimensionPocketStorage = playerAvatar.Inventory.dimensionPocket;

            // Only charms are cached, and charms whose "OwnRestriction" stat parses as 1 are
            // skipped. A missing or non-numeric value counts as not restricted.
            cachedDimensionPocketItem.Clear();
            foreach (var item in playerAvatar.Inventory.inventoryMatrix.Values)
            {
                if (item == null) continue;
                var itemEntity = ItemDatabase.FindItemById(item.EntityID);
                if (itemEntity == null) continue;
                if (itemEntity.type != EItemType.Charm) continue;

                bool isOwnRestricted = false;
                if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(item.InstanceID, "OwnRestriction"), out int cValue) && cValue == 1)
                    isOwnRestricted = true;

                if (isOwnRestricted) continue;

                cachedDimensionPocketItem.Add(new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity));
            }

            Debug.Log("Cached Dimension Pocket Storage: " + cachedDimensionPocketStorage.ToString());
            Debug.Log("Cached Dimension Pocket Item: " + cachedDimensionPocketItem.Count.ToString());
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Error saving game over data: " + ex.Message);
        }

        try
        {
            Debug.Log("Send Analytics Event");
            stageName = "";
            int totalProgress = -1;

            // If the avatar's floor is not in generatedFloors, stageName stays empty and progress
            // stays -1. The place name then shows "???".
            if (DungeonManager.Instance.generatedFloors.TryGetValue(playerAvatar.currentFloorGuid, out FloorData floorData))
            {
                stageName = floorData.stageName;
                totalProgress = floorData.nodeProgress;
            }

            //HARD MODE.
            int hardModePoints = DungeonManager.Instance.CalculateCurrentHardModePoints();
            // The hard-mode block shows only when the current hard-mode points are positive, with
            // the point count as its text.
            if (hardModePoints > 0)
            {
                hardModeInfo.gameObject.SetActive(true);
                hardModeStageText.text = hardModePoints.ToString();
            }
            else
            {
                hardModeInfo.gameObject.SetActive(false);
            }

            //Analytics.
            string session_id = System.Guid.NewGuid().ToString();
            session_id.ToString();

            // Counts the spawner list, including any null entries.
            short totalPlayers = (short)PlayerSpawner.MultiplayerList.Count;

            // Use 4 to avoid sending events if players exceed the limit.
            if (PlayerSpawner.MultiplayerList.Count <= 4 && NetworkServer.active)
            {
                // Analytics is sent only by the server and only for four players or fewer,
                // matching the four player slots filled below.
                AnalyticsEvent_SessionData analyticsEventData = new()
                {
                    end_type = (short)openType,
                    is_giveup = DungeonManager.Instance.isGiveUpRun,
                    created_at = System.DateTime.UtcNow,

                    play_time = DungeonManager.Instance.playedRealtimeClientside,
                    stage_name = stageName,
                    total_progress = totalProgress,
                    chapter_id = (short)DungeonManager.Instance.raceId,
                    hard_mode_level = (short)hardModePoints,

                    total_players = totalPlayers,

                    game_version = BratavexUtility.ParseVersionToInt(Application.version),
                };

                // Each of the four slot blocks fills the same fields for one spawner index.
                // Miracle ids are joined with commas, so ids 3 and 7 give "3,7", and the weapon id
                // is -1 when no weapon is held.
                PlayerSpawner player1 = PlayerSpawner.MultiplayerList.Count >= 1 ? PlayerSpawner.MultiplayerList[0] : null;
                if(player1)
                {
                   var slotLevelController = player1.GetComponent<LevelController>();
                    var slotWeaponController = player1.GetComponent<WeaponControllerSimple>();
                    var slotMiracleController = player1.GetComponent<MiracleController>();
                    var slotDataStorage = player1.GetComponent<PlayerLocalDataStorage>();

                    StringBuilder miracleIds = new StringBuilder();
                    foreach (var miracle in slotMiracleController.miracles)
                    {
                        if (miracleIds.Length > 0)
                            miracleIds.Append(',');

                        miracleIds.Append(miracle.id);
                    }

                    analyticsEventData.player1_level = (short)slotLevelController.currentLevel;
                    analyticsEventData.player1_weapon_id = slotWeaponController.currentWeapon ? slotWeaponController.currentWeapon.entityId : -1 ;
                    analyticsEventData.player1_costume = slotDataStorage.defaultCostume;
                    analyticsEventData.player1_miracle = miracleIds.ToString();
                    analyticsEventData.player1_death_count = playerLocalDataStorage.deathCount;
                    // The helper methods return null rather than an empty list, so an empty
                    // category leaves that field unset.
                    analyticsEventData.player1_deal_stats = GetDealStatsSerialize(player1.PlayerAvatar);
                    analyticsEventData.player1_inventory_snapshot = GetInventorySnapshotSerialize(player1.PlayerAvatar);
                    analyticsEventData.player1_fruit_skewer = GetFruitSkewerSerialize(player1);
                }

                // Slot 2 repeats the slot 1 steps for the second spawner in the list.
                PlayerSpawner player2 = PlayerSpawner.MultiplayerList.Count >= 2 ? PlayerSpawner.MultiplayerList[1] : null;
                if(player2)
                {
                    var slotLevelController = player2.GetComponent<LevelController>();
                    var slotWeaponController = player2.GetComponent<WeaponControllerSimple>();
                    var slotMiracleController = player2.GetComponent<MiracleController>();
                    var slotDataStorage = player2.GetComponent<PlayerLocalDataStorage>();

                    StringBuilder miracleIds = new StringBuilder();
                    foreach (var miracle in slotMiracleController.miracles)
                    {
                        if (miracleIds.Length > 0)
                            miracleIds.Append(',');

                        miracleIds.Append(miracle.id);
                    }

                    analyticsEventData.player2_level = (short)slotLevelController.currentLevel;
                    analyticsEventData.player2_weapon_id = slotWeaponController.currentWeapon ? slotWeaponController.currentWeapon.entityId : -1 ;
                    analyticsEventData.player2_costume = slotDataStorage.defaultCostume;
                    analyticsEventData.player2_miracle = miracleIds.ToString();
                    analyticsEventData.player2_death_count = playerLocalDataStorage.deathCount;
                    analyticsEventData.player2_inventory_snapshot = GetInventorySnapshotSerialize(player2.PlayerAvatar);
                    analyticsEventData.player2_deal_stats = GetDealStatsSerialize(player2.PlayerAvatar);
                    analyticsEventData.player2_fruit_skewer = GetFruitSkewerSerialize(player2);
                }


                // Slot 3 repeats the same steps for the third spawner.
                PlayerSpawner player3 = PlayerSpawner.MultiplayerList.Count >= 3 ? PlayerSpawner.MultiplayerList[2] : null;
                if(player3)
                {
                    var slotLevelController = player3.GetComponent<LevelController>();
                    var slotWeaponController = player3.GetComponent<WeaponControllerSimple>();
                    var slotMiracleController = player3.GetComponent<MiracleController>();
                    var slotDataStorage = player3.GetComponent<PlayerLocalDataStorage>();

                    StringBuilder miracleIds = new StringBuilder();
                    foreach (var miracle in slotMiracleController.miracles)
                    {
                        if (miracleIds.Length > 0)
                            miracleIds.Append(',');

                        miracleIds.Append(miracle.id);
                    }

                    analyticsEventData.player3_level = (short)slotLevelController.currentLevel;
                    analyticsEventData.player3_weapon_id = slotWeaponController.currentWeapon ? slotWeaponController.currentWeapon.entityId : -1 ;
                    analyticsEventData.player3_costume = slotDataStorage.defaultCostume;
                    analyticsEventData.player3_miracle = miracleIds.ToString();
                    analyticsEventData.player3_death_count = playerLocalDataStorage.deathCount;
                    analyticsEventData.player3_inventory_snapshot = GetInventorySnapshotSerialize(player3.PlayerAvatar);
                    analyticsEventData.player3_deal_stats = GetDealStatsSerialize(player3.PlayerAvatar);
                    analyticsEventData.player3_fruit_skewer = GetFruitSkewerSerialize(player3);
                }

                // Slot 4 repeats the same steps for the fourth spawner.
                PlayerSpawner player4 = PlayerSpawner.MultiplayerList.Count >= 4 ? PlayerSpawner.MultiplayerList[3] : null;
                if(player4)
                {
                    var slotLevelController = player4.GetComponent<LevelController>();
                    var slotWeaponController = player4.GetComponent<WeaponControllerSimple>();
                    var slotMiracleController = player4.GetComponent<MiracleController>();
                    var slotDataStorage = player4.GetComponent<PlayerLocalDataStorage>();

                    StringBuilder miracleIds = new StringBuilder();
                    foreach (var miracle in slotMiracleController.miracles)
                    {
                        if (miracleIds.Length > 0)
                            miracleIds.Append(',');

                        miracleIds.Append(miracle.id);
                    }

                    analyticsEventData.player4_level = (short)slotLevelController.currentLevel;
                    analyticsEventData.player4_weapon_id = slotWeaponController.currentWeapon ? slotWeaponController.currentWeapon.entityId : -1 ;
                    analyticsEventData.player4_costume = slotDataStorage.defaultCostume;
                    analyticsEventData.player4_miracle = miracleIds.ToString();
                    analyticsEventData.player4_death_count = playerLocalDataStorage.deathCount;
                    analyticsEventData.player4_inventory_snapshot = GetInventorySnapshotSerialize(player4.PlayerAvatar);
                    analyticsEventData.player4_deal_stats = GetDealStatsSerialize(player4.PlayerAvatar);
                    analyticsEventData.player4_fruit_skewer = GetFruitSkewerSerialize(player4);
                }


                // The event is started without waiting for it to finish. Only exceptions thrown
                // while starting it reach the catch below.
                PelvaRexManager.RecordAnalyticsEvent_SessionData(analyticsEventData).Forget();
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Error recording analytics event: " + ex.Message);
        }
    }	

    /// <summary>
    /// Closing clears the pending settlement flag and gives back peace mode only if this panel
    /// turned it on.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();

        settlementAwaitingSave = false;

        if (peace)
        {
            peace = false;

            CombatManager.Instance.PeaceMode = false;
        }
    }

    /// <summary>
    /// Disables the leave button for the length of any save.
    /// </summary>
    private void HandleSaveBegin()
    {
        isSaving = true;

        button.interactable = false;
    }

    /// <summary>
    /// Re-enables the button. If this save followed the settlement in OnOpened, it marks the run
    /// sapphire as settled, and only once, because the flag is cleared here.
    /// </summary>
    private void HandleSaveEnd()
    {
        isSaving = false;

        button.interactable = true;

        if (settlementAwaitingSave)
        {
            settlementAwaitingSave = false;

            if (playerLocalDataStorage != null)
                playerLocalDataStorage.runSapphireSettled = true;
        }
    }

    /// <summary>
    /// Picks which return FX to show before leaving. If the dungeon has no "ChapterNum" value, both
    /// animators stay as OnOpened left them: inactive.
    /// </summary>
    public void ClickRestartButton()
    {
        if (DungeonManager.Instance &&
            DungeonManager.Instance.dungeonEnvironment.TryGetValue("ChapterNum", out int chapterNum))
        {
            // When Chapter5_Escaped is set, use the normal FX instead of the C5 failure FX.
            bool escaped = SwitchManager.GetDestinySwitch("Chapter5_Escaped", false);
            // The C5 failure FX plays only in chapter 5 without the escape switch. Otherwise the
            // normal FX plays, and exactly one of the two animators is activated.
            bool useC5Failure = chapterNum == 5 && !escaped;

            if (gameOverFxAnimator_C5)
            {
                gameOverFxAnimator_C5.gameObject.SetActive(useC5Failure);
                if (useC5Failure) { gameOverFxAnimator_C5.enabled = true; }
            }
            if (gameOverFxAnimator)
            {
                gameOverFxAnimator.gameObject.SetActive(!useC5Failure);
                if (!useC5Failure) { gameOverFxAnimator.enabled = true; }
            }
        }

        if (returnFxSoundEvent)
            returnFxSoundEvent.Play();

        // GoToTitle may ignore the request while saving or after a leave has started, but the FX
        // and sound above still play.
        GoToTitle();
    }

    #region Analytics
    /// <summary>
    /// One entry per dealsStatistics key, holding its id, its elemental type as an int and the
    /// stored value.
    /// </summary>
    private List<AnalyticsDealStats> GetDealStatsSerialize(PlayerAvatar playerAvatar)
    {
        List<AnalyticsDealStats> analyticsDealStats = new();
        foreach (var item in playerAvatar.dealsStatistics)
            analyticsDealStats.Add(new AnalyticsDealStats(item.Key.Id, (int)item.Key.ElementalType, item.Value));

        // Returns null instead of an empty list, so the analytics field is left unset.
        if (analyticsDealStats.Count > 0)
            return analyticsDealStats;

        return null; //없으면 넘기지 않음.
    }

    /// <summary>
    /// One entry per occupied inventory cell, with its grid x and y, entity id and quantity. Charm
    /// level is 0 for non-charms, and rotation is 0 when the item is not a stone tablet.
    /// </summary>
    private List<AnalyticsItemData> GetInventorySnapshotSerialize(PlayerAvatar playerAvatar)
    {
        List<AnalyticsItemData> snapshot = new();
        foreach (var item in playerAvatar.Inventory.inventoryMatrix)
        {
            if (item.Value == null)
                continue;

            NewItemOwnInstance itemOwnInstance = item.Value;

            //Level of Charm 
            int charmLevel = 0;
            if (item.Value.Charm)
                charmLevel = item.Value.Charm.DisplayedLevel;

            //Rotation of Stone Tablet
            int stoneTabletRotation = 0;
            if (itemOwnInstance.StoneTablet)
                stoneTabletRotation = itemOwnInstance.StoneTablet.rotation;

            AnalyticsItemData itemData = new AnalyticsItemData(item.Key.x, item.Key.y, itemOwnInstance.EntityID, itemOwnInstance.Quantity, charmLevel, stoneTabletRotation);
            snapshot.Add(itemData);
        }

        //인벤토리에 아무 것도 없으면 넘기지 않기
        if (snapshot.Count > 0)
            return snapshot;

        return null;
    }

    /// <summary>
    /// Returns null when there is no spawner or no consumed skewer bonus. Otherwise it returns one
    /// entry per bonus with its category name and weight.
    /// </summary>
    private List<AnalyticsFruitData> GetFruitSkewerSerialize(PlayerSpawner spawner)
    {
        if (spawner == null || spawner.consumeFruitSkewerBonus == null || spawner.consumeFruitSkewerBonus.Count == 0)
            return null;

        List<AnalyticsFruitData> analyticsFruitData = new();
        foreach (var item in spawner.consumeFruitSkewerBonus)
            analyticsFruitData.Add(new AnalyticsFruitData(item.categoryName, item.weight));

        return analyticsFruitData;
    }
    #endregion

    /// <summary>
    /// Set by the first accepted GoToTitle and cleared in OnOpened, so repeated clicks do nothing.
    /// </summary>
    bool leaving;
    /// <summary>
    /// Starts leaving once. The server asks the dungeon to leave; a client flags itself ready and
    /// updates the "(ready / total)" label. With no client active, a message box leads to the title
    /// scene.
    /// </summary>
    public void GoToTitle()
    {
        if (leaving)
            return;

        // A click during a save is dropped without setting leaving, so the player can click again
        // after the save ends.
        if (isSaving)
            return;

        leaving = true;

        // A host has both server and client active, so it takes both branches.
        if (NetworkServer.active)
            DungeonManager.Instance.RequestLeaveOnHost();

        if (NetworkClient.active)
        {
            playerLocalDataStorage.NetworkreadyToLeave = true;

            int readyLeaveCount = 0;
            foreach (var spawner in PlayerSpawner.MultiplayerList)
            {
                if (spawner == null) continue;

                if (spawner.LocalDataStorage.readyToLeave)
                    readyLeaveCount++;
            }
            UpdateLeaveCount(readyLeaveCount);
        }
        else
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes("HOST DISCONNECTED. GO TO TITLE.", delegate
            {
                (NetworkManager.singleton as BratavexNetworkManager).GoToTitleScene();
            });
        }
    }

    /// <summary>
    /// With one player or none, the label is just the leave text. Otherwise it appends the ready
    /// count, e.g. "(1 / 3)" when one of three players is ready.
    /// </summary>
    private void UpdateLeaveCount(int leaveCount)
    {
        if (PlayerSpawner.MultiplayerList.Count <= 1) //Singleplay
        {
            leaveButtonText.text = leaveText.ToString();
            return;
        }

        leaveButtonText.text = leaveText.ToString() + string.Format("({0} / {1})", leaveCount, PlayerSpawner.MultiplayerList.Count);
    }

    /// <summary>
    /// The tree shop button is enabled only when exactly one spawner is in the list.
    /// </summary>
    public void TreeShop()
    {
        UIManager.Instance.GetElement<UI_TreeShopPanel>().Open();
    }


    /// <summary>
    /// Reveals results in timed steps: the player sprite, then the title after 2 s, stats after 2 s
    /// more, the earned-sapphire objects after 1 s, and the count-up after 0.65 s. It waits for
    /// Update to finish counting, then enables buttons and selection.
    /// </summary>
    private IEnumerator GameOverShopCoroutine()
    {
        // The sprite is cleared first so a missing avatar or renderer shows no leftover image.
        playerImage.sprite = null;
        if (playerAvatar != null && playerAvatar.TopdownActor != null && playerAvatar.TopdownActor.bodyRenderer != null)
            playerImage.sprite = playerAvatar.TopdownActor.bodyRenderer.sprite;

        // Sized to twice the sprite's preferred size.
        playerImage.rectTransform.sizeDelta = new Vector2(playerImage.preferredWidth, playerImage.preferredHeight) * 2;

        yield return new WaitForSeconds(2);

        // The first-death cut scene shows no title label. Otherwise the label matches openType,
        // and unlisted values show none.
        if (!firstDeathCutScene)
        {
            if (openType == 0)
            {
                titleLabel_Defeat.gameObject.SetActive(true);
            }
            else if (openType == 1)
            {
                titleLabel_Clear.gameObject.SetActive(true);
            }
            else if (openType == 2)
            {
                titleLabel_Defeat2.gameObject.SetActive(true);
            }
            else if (openType == 3)
            {
                titleLabel_Clear2.gameObject.SetActive(true);
            }
            else if (openType == 4)
            {
                titleLabel_Clear3.gameObject.SetActive(true);
            }
            else if (openType == 5)
            {
                if (titleLabel_ClearC5)
                    titleLabel_ClearC5.gameObject.SetActive(true);
            }
            else if (openType == C5_ESCAPE)
            {
                if (titleLabel_ClearC5Escape)
                    titleLabel_ClearC5Escape.gameObject.SetActive(true);
            }
        }
        // The hard-mode clear icon shows for any positive open type and hides for 0.
        if (openType == 0)
        {
            hardModeClearIcon.gameObject.SetActive(false);
        }
        else if(openType > 0)
        {
            hardModeClearIcon.gameObject.SetActive(true);
        }

        yield return new WaitForSeconds(2);

        // On the first death the game restarts after the title delay, and the rest of the results
        // are never shown.
        if (firstDeathCutScene)
        {
            (NetworkManager.singleton as BratavexNetworkManager).RestartGame(true);
            yield break;
        }


        float playTime = DungeonManager.Instance.playedRealtimeClientside;
        // Splits seconds into h:m:s by truncation. For example, 3725.9 s gives 1 h, 2 min and 5 s,
        // shown as "01:02:05".
        int hour = (int)(playTime / 3600);
        playTime -= hour * 3600;
        int min = (int)(playTime / 60);
        playTime -= min * 60;
        int second = (int)(playTime);
        timeText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", hour, min, second);
        levelText.text = playerLevel.ToString() + " <color=grey>(" + playerExp.ToString() + ")</color>";

        // The place name falls back to "???" when the race, or a stage matching stageName, is not
        // found.
        RaceEntity raceEntity = RaceDatabase.FindById(DungeonManager.Instance.raceId);
        placeNameText.text = "???";

        if(raceEntity)
        {
            StageEntity currentStageEntity = null;

            // The lobby stage is checked first; otherwise the first stage with a matching name is
            // used.
            if (raceEntity.lobbyStage && stageName == raceEntity.lobbyStage.name)
                currentStageEntity = raceEntity.lobbyStage;
            else
            {
                foreach (var item in raceEntity.stages)
                {
                    if (item != null && stageName == item.name)
                    {
                        currentStageEntity = item;
                        break;
                    }
                }
            }

            if (currentStageEntity)
                placeNameText.text = KeywordDatabase.Convert(currentStageEntity.aName.ToString());
        }

        yield return new WaitForSeconds(1);

        //Start Sapphire Animation
        foreach (var item in sapphireAnimationEarnedObjects)
            item.gameObject.SetActive(true);

        yield return new WaitForSeconds(0.65f);
        // Hands the count-up to Update; this loop then waits until Update sets phase 2.
        startSapphireAnimationPhase = 1;

        while (startSapphireAnimationPhase != 2)
            yield return null;

        yield return new WaitForSeconds(0.33f);

        // Results are now fully shown, so IsReadyStatsPanel reports true.
        isReadyStatsPanel = true; // <--- Analytics

        hudButtons.gameObject.SetActive(true);

        button.gameObject.SetActive(true);

        // Tree shop access is offered only in a single-player session.
        if (PlayerSpawner.MultiplayerList != null && PlayerSpawner.MultiplayerList.Count == 1 && treeShopButton)
            treeShopButton.gameObject.SetActive(true);

        if (statisticsButton)
            statisticsButton.gameObject.SetActive(true);

        // The hard-mode info button shows only when the dungeon manager exists and reports
        // positive points.
        int currentHardModePoints = 0;
        if (DungeonManager.Instance)
            currentHardModePoints = DungeonManager.Instance.CalculateCurrentHardModePoints();

        if (currentHardModePoints > 0 && hardModeInfoButton)
            hardModeInfoButton.gameObject.SetActive(true);

        // The leave button becomes the default and focused control once it is visible.
        defaultSelectable = button.gameObject;
        DoControlSelection(button.gameObject);
    }

    /// <summary>
    /// Opens the damage stats panel for all locations, through the statistics button enabled at the
    /// end of the coroutine.
    /// </summary>
    public void ToggleStatistics()
    {
        UIManager.Instance.GetElement<UI_DamageStatsUI>().Open_AllLocation();
    }

    /// <summary>
    /// Opens the hard-mode info panel. Its button appears only when hard-mode points are positive.
    /// </summary>
    public void OpenHardModeInfoPanel()
    {
        UIManager.Instance.GetElement<UI_HardModeInfoPanel>().Open();
    }
}
