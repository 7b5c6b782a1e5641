/*
 * Drives the HUD panel that lists the player's side quests, the main-quest entry and an optional
 * quest-board event entry, and fades the whole panel in and out. Connect subscribes to the
 * player's quest, floor, dungeon and main-quest-progress events. Each handler rebuilds its part of
 * the panel and then calls UpdateQuest, which opens the panel or requests a fade-out from the
 * total entry count and refreshes the cracked-quest visuals. Update does the per-frame work: it
 * reveals newly accepted quests after the show timer, polls the quest-board event for completion,
 * and moves the canvas alpha toward the current fade state. Disconnect must mirror Connect so that
 * every subscription is dropped and every spawned element is destroyed.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

public partial class UI_HUDQuestViewer : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Maps each tracked quest to its spawned HUD row. UpdateQuest counts every key here, including
    /// rows still hidden through firstQuestHidden.
    /// </summary>
    private Dictionary<IQuest, UI_HUDQuestElement> questElementDictionary = new Dictionary<IQuest, UI_HUDQuestElement>();
    /// <summary>
    /// Delay before freshly accepted quests are revealed. CreateQuest calls SetTimer(0f) on it for
    /// each new hidden quest, and Update shows the whole pending batch once it reports true.
    /// </summary>
    private Timer questShowTimer = new(4.0f);

    public CanvasGroup canvasGroup;
    private QuestController questController;
    private PlayerAvatar playerAvatar;
    private PlayerLocalDataStorage playerLocalDataStorage;
    /// <summary>
    /// In Open, Update fades toward visible or invisible depending on the active entry count. In
    /// Close, it fades out unconditionally and calls Close() when alpha reaches zero.
    /// </summary>
    private enum EFadeState { Open, Close }
    private EFadeState fadeState = EFadeState.Open;

    public UI_HUDQuestElement elementPrefab;
    public RectTransform mainQuestElement;
    public UI_QuestElementPing mainQuestPing;
    /// <summary>
    /// Last progress value applied. RefreshMainQuestElementActive only shows the main-quest row
    /// while this is above zero.
    /// </summary>
    private int mainQuestProgress;
    /// <summary>
    /// Mirrors the player's isInDungeon value. Zero is the only value for which the main-quest row
    /// can show.
    /// </summary>
    private int isInDungeon = 0;

    /// <summary>
    /// Tier objects of the cracked-quest UI. UpdateCrackedQuestUI activates at most one of them,
    /// chosen by how many crack switches are set.
    /// </summary>
    [Header("cracked quest ui")]
    public GameObject[] crackedQuestUIByTier = new GameObject[4];
    public string[] targetDestinySwitchesCrack = new string[0];
    public string escapeDestinySwitch = "Chapter5_Crack_ToriEscape";

    /// <summary>
    /// Freshly accepted (not continued) quests whose rows stay inactive until questShowTimer fires.
    /// It is null when nothing is pending.
    /// </summary>
    List<IQuest> firstQuestHidden = null;
    /// <summary>
    /// Set from the HideQuestViewer savable parameter in Connect. While true, the main-quest row
    /// stays hidden.
    /// </summary>
    bool hideQuestViewer = false;

    public GameObject lastCrackUIPrefab;
    /// <summary>
    /// Raised when a main-quest node flagged isQuestFromQ appears. UpdateCrackedQuestUI consumes it
    /// once to spawn lastCrackUIPrefab.
    /// </summary>
    private bool questFromQEnabled = false;

    private void Update()
    {
        if (firstQuestHidden != null)
        {
            // Every pending row is shown together, then the list is dropped so this block stops
            // running until CreateQuest adds more.
            if (questShowTimer.Update(Time.deltaTime))
            {
                foreach (IQuest quest in firstQuestHidden)
                {
                    questElementDictionary[quest].gameObject.SetActive(true);
                }
                firstQuestHidden = null;
            }
        }

        // Counts only rows that are currently active, so hidden pending quests do not keep the
        // panel faded in. UpdateQuest differs here, since it counts every dictionary entry.
        int questCount = 0;

        foreach (UI_HUDQuestElement ui in questElementDictionary.Values)
        {
            if (ui.gameObject.activeSelf)
            {
                ++questCount;
            }
        }

        if (mainQuestElement.gameObject.activeSelf)
        {
            ++questCount;
        }

        // The quest-board row counts toward visibility whether or not its event is completed.
        if (currentQuestBoardElement)
        {
            ++questCount;

            // The completion check runs only on the client and is throttled to once per
            // currentQuestBoardElementCheckTimer period (0.33 s).
            if (playerAvatar && playerAvatar.isClient)
            {
                // quest board event クリア判定はここでやる
                if (currentQuestBoardElementCheckTimer.Update(Time.deltaTime))
                {
                    // After the first success this flag stops the clear HUD from reopening on
                    // every later check. HandleEnteredFloor resets it.
                    if (!questBoardEventUIAnimationPlaying)
                    {
                        if (currentQuestBoardElement.floorGenerator && currentQuestBoardElement.floorGenerator.isQuestObjectiveCompleted)
                        {
                            // クリア済みにしちゃう
                            currentQuestBoardElement.MarkAsCompleted();

                            // クリア済みにしてみたら、正しくクリア状態になっているならばクリア演出
                            if (currentQuestBoardElement.IsCompleted)
                            {
                                Debug.Log("Quest Board Event Completed");

                                questBoardEventUIAnimationPlaying = true;

                                if (UIManager.Instance)
                                {
                                    // Passes the row's title text so the clear HUD names the
                                    // completed event.
                                    UIManager.Instance.GetElement<UI_GrasslandTownEventClearHUD>().Open(currentQuestBoardElement.titleText.text);
                                }
                            }
                        }
                    }
                }
            }
        }

        if (fadeState == EFadeState.Open)
        {
            float alpha = this.canvasGroup.alpha;

            // A floor flagged hideQuest forces the panel transparent this frame whatever its
            // entries are. Zeroing questCount sends it down the fade-out branch, which keeps alpha
            // at zero.
            if (playerAvatar && GameCamera.Instance && GameCamera.Instance.CurrentSeeingFloor && GameCamera.Instance.CurrentSeeingFloor.hideQuest)
            {
                questCount = 0;
                alpha = 0f;
            }

            if (questCount > 0)
            {
                // Fades in at 12 alpha per second, so from zero the panel is fully opaque after
                // about 0.083 s.
                alpha += Time.deltaTime * 12f;

                if (alpha > 1f)
                {
                    alpha = 1f;
                }

                this.canvasGroup.alpha = alpha;
            }
            else
            {
                // Fades out at 1 alpha per second, a full second from opaque. The panel stays open
                // here; only the Close state actually closes it.
                alpha -= Time.deltaTime;

                if (alpha <= 0f)
                {
                    alpha = 0f;
                }

                this.canvasGroup.alpha = alpha;
            }
        }
        else if (fadeState == EFadeState.Close)
        {
            float alpha = this.canvasGroup.alpha;
            // The Close state ignores the entry count. Once alpha hits zero Close() runs, and
            // UpdateQuest must call Open again before anything shows.
            alpha -= Time.deltaTime;

            if (alpha <= 0f)
            {
                alpha = 0f;
                Close();
            }

            this.canvasGroup.alpha = alpha;
        }
    }

    /// <summary>
    /// Subscribes to QuestController, PlayerAvatar and PlayerLocalDataStorage events on the player
    /// object. It then pushes the current dungeon state and main-quest progress through the same
    /// handlers, so the panel is correct without waiting for a change event. All three components
    /// must be present on playerObject.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        questController = playerObject.GetComponent<QuestController>();
        questController.OnQuestAccepted += CreateQuest;
        questController.OnQuestCleared += RemoveQuest;
        questController.OnQuestFailed += RemoveQuest;

        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.OnEnteredFloorClientside += HandleEnteredFloor;
        playerAvatar.OnChangedIsInDungeonClientside += ShowMainQuest;
        playerAvatar.savableParameters.Callback += HandleSavableParametersChanged;
        // Read before ShowMainQuest below so that the first visibility refresh already respects
        // it.
        hideQuestViewer = playerAvatar.savableParameters.Contains("HideQuestViewer");

        playerLocalDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        playerLocalDataStorage.OnMainQuestProgressChangedClientside += SetMainQuestProgress;
        playerLocalDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside += MainQuestProgressUpdatedAfterC4;

        // Both calls end in RefreshMainQuestElementActive and UpdateQuest. Progress is applied
        // second, so the description text exists when visibility is finally decided.
        ShowMainQuest(playerAvatar.isInDungeon);
        SetMainQuestProgress(playerLocalDataStorage.mainQuestProgress);
    }

    /// <summary>
    /// Undoes every subscription made in Connect, then destroys the quest-board row and all quest
    /// rows. The cached components are dereferenced without null checks, so Connect must have run
    /// first.
    /// </summary>
    public void Disconnect()
    {
        questController.OnQuestAccepted -= CreateQuest;
        questController.OnQuestCleared -= RemoveQuest;
        questController.OnQuestFailed -= RemoveQuest;
        questController = null;

        playerAvatar.OnEnteredFloorClientside -= HandleEnteredFloor;
        playerAvatar.OnChangedIsInDungeonClientside -= ShowMainQuest;
        playerAvatar.savableParameters.Callback -= HandleSavableParametersChanged;

        playerAvatar = null;

        playerLocalDataStorage.OnMainQuestProgressChangedClientside -= SetMainQuestProgress;
        playerLocalDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside -= MainQuestProgressUpdatedAfterC4;
        playerLocalDataStorage = null;

        if (currentQuestBoardElement)
        {
            Destroy(currentQuestBoardElement.gameObject);
            currentQuestBoardElement = null;
        }

        foreach (var kv in questElementDictionary)
        {
            Destroy(kv.Value.gameObject);
        }
        questElementDictionary.Clear();
        // Clears the pending list as well, otherwise Update would look up quests in the emptied
        // dictionary.
        firstQuestHidden = null;
    }

    /// <summary>
    /// Syncs the cracked-quest visuals with destiny switches, where count is how many of
    /// targetDestinySwitchesCrack are set. With none set, every tier stays hidden and the glitch is
    /// off. If some are set and the escape switch is set too, the glitch is off and the last-crack
    /// prefab may spawn; otherwise tier count-1 shows and the description glitches. Any exception
    /// is logged rather than propagated, so UpdateQuest callers continue.
    /// </summary>
    private void UpdateCrackedQuestUI()
    {
        try
        {
            // Resets all tiers first so that at most one tier remains active afterwards.
            foreach(var tierUI in crackedQuestUIByTier)
            {
                if(tierUI)
                {
                    tierUI.SetActive(false);
                }
            }

            int count = 0;
            foreach(string ds in targetDestinySwitchesCrack)
            {
                bool isActive = SwitchManager.GetDestinySwitch(ds);

                if(isActive)
                {
                    ++count;
                }
            }
            Debug.Log($"UpdateCrackedQuestUI: count = {count}");

            bool _isGlitch = false;
            if(count > 0)
            {
                if (SwitchManager.GetDestinySwitch(escapeDestinySwitch))
                {
                    _isGlitch = false;

                    // Spawns one lastCrackUIPrefab instance each time the flag is raised. Clearing
                    // the flag prevents a new copy on every later UpdateQuest.
                    if(questFromQEnabled)
                    {
                        Instantiate(lastCrackUIPrefab, transform).SetActive(true);
                        questFromQEnabled = false;
                    }
                }
                else
                {
                    _isGlitch = true;

                    if(crackedQuestUIByTier.Length > 0)
                    {
                        // count is at least 1 here, so index count-1 starts at the first tier. For
                        // example, two set switches show tier index 1, and larger counts go
                        // through SafeRandomAccess in Clamp mode.
                        GameObject tierUI = crackedQuestUIByTier.SafeRandomAccess(count - 1, ArrayExtensions.ERandomAccessType.Clamp);

                        if (tierUI)
                        {
                            tierUI.SetActive(true);
                        }
                    }
                }
            }

            // Indexed by count: zero switches give 0.0, two give 0.015 and five give 0.75. Counts
            // past the end use Clamp mode. The value only matters when _isGlitch is true.
            float glitchIntensity = new float[] { 0.0f, 0.005f, 0.015f, 0.0675f, 0.3f, 0.75f }
            .SafeRandomAccess(count, ArrayExtensions.ERandomAccessType.Clamp);

            SetGlitchIntensity(_isGlitch, glitchIntensity);
        }
        catch(Exception e)
        {
            Debug.LogError($"Error handling savable parameters changed: {e}");
        }
    }

    [Header("Main Quest")]
    public TextMeshProUGUI mainQuestTitleText;
    public TextMeshProUGUI mainQuestDescriptionText;
    public TMPGlitchEffect mainQuestDescriptionGlitch;

    /// <summary>
    /// Enables the description glitch component only while active, and sets the intensity only
    /// then, so a disabled effect keeps its previous intensity.
    /// </summary>
    void SetGlitchIntensity(bool active, float intensity)
    {
        if(mainQuestDescriptionGlitch)
        {
            mainQuestDescriptionGlitch.enabled = active;
            if (active)
            {
                mainQuestDescriptionGlitch.SetIntensity(intensity);
            }
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();

        // Every open restarts transparent in the Open fade state, so Update fades the panel in
        // from zero.
        fadeState = EFadeState.Open;
        this.canvasGroup.alpha = 0f;
    }

    public override void OnClosed()
    {
        base.OnClosed();
    }

    /// <summary>
    /// Handler for the player's dungeon-state change. It stores the flag, then re-evaluates the
    /// main row and the panel.
    /// </summary>
    public void ShowMainQuest(int isInDungeon)
    {
        this.isInDungeon = isInDungeon;

        RefreshMainQuestElementActive();
        UpdateQuest();
    }

    /// <summary>
    /// Shows the main-quest row only outside dungeons, with progress above zero, when the viewer
    /// isn't hidden and the description has visible text. For example, progress 0 or a
    /// whitespace-only description keeps it hidden.
    /// </summary>
    void RefreshMainQuestElementActive()
    {
        bool hasDescription = !string.IsNullOrWhiteSpace(mainQuestDescriptionText.text);

        mainQuestElement.gameObject.SetActive((isInDungeon == 0 && mainQuestProgress > 0 && !hideQuestViewer) && hasDescription);
    }

    /// <summary>
    /// Rebuilds the main-quest entry from the player's current main-quest nodes and forces progress
    /// to 11, the value whose SetMainQuestProgress case uses the chapter 4 title. The title comes
    /// from the first node, and the description joins every non-blank objective line of all nodes.
    /// With no nodes it falls back to the chapter 4 title and the wait description. Unlike the node
    /// path in SetMainQuestProgress, this method pings on changed text and can raise
    /// questFromQEnabled.
    /// </summary>
    public void MainQuestProgressUpdatedAfterC4()
    {
        mainQuestProgress = 11;

        List<MainQuestNodeEntity> mainQuestNodes = playerLocalDataStorage.GetCurrentMainQuestNode();

        if(mainQuestNodes.Count > 0)
        {
            mainQuestTitleText.text = KeywordDatabase.Convert(mainQuestNodes[0].questTitle.ToString());

            bool hasQuestFromQ = false;

            StringBuilder sb = new ();

            foreach(MainQuestNodeEntity mainQuestNode in mainQuestNodes)
            {
                foreach(LocalizedString objectiveName in mainQuestNode.objectiveNames)
                {
                    string objectiveText = KeywordDatabase.Convert(objectiveName.ToString());

                    if (string.IsNullOrWhiteSpace(objectiveText))
                    {
                        continue;
                    }

                    sb.AppendLine(objectiveText);
                }

                if(mainQuestNode.isQuestFromQ)
                {
                    hasQuestFromQ = true;
                }
            }

            // The comparison happens before assigning, so the ping fires only when the objectives
            // actually differ; re-running with the same nodes leaves the ping alone. TrimEnd
            // removes the trailing newline that AppendLine leaves after the last objective.
            bool pingEnabled = mainQuestDescriptionText.text != sb.ToString().TrimEnd();

            mainQuestDescriptionText.text = sb.ToString().TrimEnd();

            if (pingEnabled)
            {
                mainQuestPing.gameObject.SetActive(true);
            }

            if(hasQuestFromQ)
            {
                // Only ever set true here. UpdateCrackedQuestUI, reached through UpdateQuest
                // below, consumes and clears it.
                questFromQEnabled = true;
            }
        }
        else
        {
            // With no nodes available, a waiting state is shown under the chapter 4 title.
            mainQuestTitleText.text = KeywordDatabase.Convert(mainQuestChapter4Title.ToString());

            bool pingEnabled = mainQuestDescriptionText.text != KeywordDatabase.Convert(mainQuestWaitDescription.ToString());
            mainQuestDescriptionText.text = KeywordDatabase.Convert(mainQuestWaitDescription.ToString());

            if (pingEnabled)
            {
                mainQuestPing.gameObject.SetActive(true);
            }
        }

        RefreshMainQuestElementActive();
        UpdateQuest();
    }

    /// <summary>
    /// Applies a main-quest progress value. For 11 with current nodes, the text is built from node
    /// objectives and the method returns early without pinging. Otherwise the switch maps 1 through
    /// 11 onto fixed title and description keys and anything else onto placeholder text; for
    /// example, 3 selects the chapter 2 pair. The ping shows only if the converted description
    /// changed.
    /// </summary>
    public void SetMainQuestProgress(int mainQuestProgress)
    {
        this.mainQuestProgress = mainQuestProgress;

        LocalizedString title;
        LocalizedString description;

        if (mainQuestProgress == 11)
        {
            // Builds the same node text as MainQuestProgressUpdatedAfterC4, but without the ping
            // or questFromQEnabled handling.
            List<MainQuestNodeEntity> mainQuestNodes = playerLocalDataStorage.GetCurrentMainQuestNode();

            if (mainQuestNodes.Count > 0)
            {
                mainQuestTitleText.text = KeywordDatabase.Convert(mainQuestNodes[0].questTitle.ToString());

                StringBuilder sb = new();

                foreach (MainQuestNodeEntity mainQuestNode in mainQuestNodes)
                {
                    foreach (LocalizedString objectiveName in mainQuestNode.objectiveNames)
                    {
                        string objectiveText = KeywordDatabase.Convert(objectiveName.ToString());

                        if (string.IsNullOrWhiteSpace(objectiveText))
                        {
                            continue;
                        }

                        sb.AppendLine(objectiveText);
                    }
                }

                mainQuestDescriptionText.text = sb.ToString().TrimEnd();

                RefreshMainQuestElementActive();
                UpdateQuest();
                return;
            }
        }

        switch (mainQuestProgress)
        {
            case 1: title = mainQuestChapter1Title; description = mainQuestChapter1Description; break;
            case 2: title = mainQuestChapter1EndTitle; description = mainQuestChapter1EndDescription; break;
            case 3: title = mainQuestChapter2Title; description = mainQuestChapter2Description; break;
            case 4: title = mainQuestChapter2EndTitle; description = mainQuestChapter2EndDescription; break;
            case 5: title = mainQuestChapter3Title; description = mainQuestChapter3Description; break;
            case 6: title = mainQuestChapter3Phase1Title; description = mainQuestChapter3Phase1Description; break;
            case 7: title = mainQuestChapter3Phase2Title; description = mainQuestChapter3Phase2Description; break;
            case 8: title = mainQuestChapter3Phase3Title; description = mainQuestChapter3Phase3Description; break;
            case 9: title = mainQuestChapter3Phase4Title; description = mainQuestChapter3Phase4Description; break;
            case 10: title = mainQuestChapter3Phase5Title; description = mainQuestChapter3Phase5Description; break;
            case 11: title = mainQuestChapter4Title; description = mainQuestWaitDescription; break;
            // Unknown values get literal placeholder text. For 0 or negative values the row stays
            // hidden anyway, because RefreshMainQuestElementActive needs progress above zero.
            default: title = new LocalizedString("UNIDENTIFIED MAIN QUEST"); description = new LocalizedString("???"); break;
        }

        mainQuestTitleText.text = KeywordDatabase.Convert(title.ToString());
        // Comparing against the current text means that when a language change reapplies the same
        // progress, the ping still fires if the translated text differs.
        bool pingEnabled = mainQuestDescriptionText.text != KeywordDatabase.Convert(description.ToString());
        mainQuestDescriptionText.text = KeywordDatabase.Convert(description.ToString());

        if (pingEnabled)
        {
            mainQuestPing.gameObject.SetActive(true);
        }

        RefreshMainQuestElementActive();
        UpdateQuest();
    }

    /// <summary>
    /// Localization keys for each main-quest stage, resolved through ToString and
    /// KeywordDatabase.Convert whenever progress is applied.
    /// </summary>
    public LocalizedString mainQuestChapter1Title = new LocalizedString("UI_Quest_Main_Chapter1_Title");
    public LocalizedString mainQuestChapter1Description = new LocalizedString("UI_Quest_Main_Chapter1_Description");
    public LocalizedString mainQuestChapter1EndTitle = new LocalizedString("UI_Quest_Main_Chapter1_End_Title");
    public LocalizedString mainQuestChapter1EndDescription = new LocalizedString("UI_Quest_Main_Chapter1_End_Description");
    public LocalizedString mainQuestChapter2Title = new LocalizedString("UI_Quest_Main_Chapter2_Title");
    public LocalizedString mainQuestChapter2Description = new LocalizedString("UI_Quest_Main_Chapter2_Description");
    public LocalizedString mainQuestChapter2EndTitle = new LocalizedString("UI_Quest_Main_Chapter2_End_Title");
    public LocalizedString mainQuestChapter2EndDescription = new LocalizedString("UI_Quest_Main_Chapter2_End_Description");
    public LocalizedString mainQuestChapter3Title = new LocalizedString("UI_Quest_Main_Chapter3_Title");
    public LocalizedString mainQuestChapter3Description = new LocalizedString("UI_Quest_Main_Chapter3_Description");
    public LocalizedString mainQuestChapter3Phase1Title = new LocalizedString("UI_Quest_Main_Chapter3_1_TalkTree_Title");
    public LocalizedString mainQuestChapter3Phase1Description = new LocalizedString("UI_Quest_Main_Chapter3_1_TalkTree_Description");
    public LocalizedString mainQuestChapter3Phase2Title = new LocalizedString("UI_Quest_Main_Chapter3_2_TalkHero_Title");
    public LocalizedString mainQuestChapter3Phase2Description = new LocalizedString("UI_Quest_Main_Chapter3_2_TalkHero_Description");
    public LocalizedString mainQuestChapter3Phase3Title = new LocalizedString("UI_Quest_Main_Chapter3_3_TalkTree_Title");
    public LocalizedString mainQuestChapter3Phase3Description = new LocalizedString("UI_Quest_Main_Chapter3_3_TalkTree_Description");
    public LocalizedString mainQuestChapter3Phase4Title = new LocalizedString("UI_Quest_Main_Chapter3_4_TalkHero_Title");
    public LocalizedString mainQuestChapter3Phase4Description = new LocalizedString("UI_Quest_Main_Chapter3_4_TalkHero_Description");
    public LocalizedString mainQuestChapter3Phase5Title = new LocalizedString("UI_Quest_Main_Chapter3_5_TalkTree_Title");
    public LocalizedString mainQuestChapter3Phase5Description = new LocalizedString("UI_Quest_Main_Chapter3_5_TalkTree_Description");
    public LocalizedString mainQuestChapter4Title = new LocalizedString("UI_Quest_Main_Chapter4_Title");
    public LocalizedString mainQuestWaitDescription = new LocalizedString("UI_Quest_Main_Wait_Description");

    /// <summary>
    /// Spawns a row for an accepted quest. Rows with continued false start inactive and join
    /// firstQuestHidden, so they appear only after questShowTimer fires, while continued rows show
    /// at once. Each quest can be added only once while connected, because Dictionary.Add throws on
    /// a duplicate key.
    /// </summary>
    private void CreateQuest(IQuest quest, bool continued)
    {
        UI_HUDQuestElement newElement = Instantiate(elementPrefab, transform);
        newElement.Connect(quest, questController.GetObjectiveInstances(quest));
        questElementDictionary.Add(quest, newElement);

        if (!continued)
        {
            newElement.gameObject.SetActive(false);
            firstQuestHidden ??= new List<IQuest>();

            firstQuestHidden.Add(quest);
            questShowTimer.SetTimer(0f);
        }

        UpdateQuest();
    }

    /// <summary>
    /// Handles both cleared and failed quests. It drops the quest from the pending list and
    /// destroys its row if one exists; an unknown quest only triggers the UpdateQuest refresh.
    /// </summary>
    private void RemoveQuest(IQuest quest)
    {
        firstQuestHidden?.Remove(quest);

        if (questElementDictionary.TryGetValue(quest, out UI_HUDQuestElement questElement))
        {
            questElement.Disconnect();

            Destroy(questElement.gameObject);
            questElementDictionary.Remove(quest);
        }

        UpdateQuest();
    }

    /// <summary>
    /// Decides open or close from all entries: every dictionary row including hidden pending ones,
    /// the main row when it is active, and the quest-board row. For example, one pending quest
    /// alone gives count 1 and opens the panel, even though Update sees no active rows and keeps
    /// alpha falling. Zero entries start a fade-out instead of closing at once.
    /// </summary>
    private void UpdateQuest()
    {
        int count = questElementDictionary.Count;

        if (mainQuestElement.gameObject.activeSelf)
        {
            count++;
        }

        if (currentQuestBoardElement)
        {
            ++count;
        }

        if (count > 0)
        {
            if (!this.IsOpened)
            {
                Open();
            }

            // Also cancels a fade-out already in progress when a new entry arrives.
            fadeState = EFadeState.Open;
        }
        else
        {
            if (this.IsOpened)
            {
                RequestClose();
            }
        }

        UpdateCrackedQuestUI();
    }

    private void RequestClose()
    {
        this.fadeState = EFadeState.Close;
    }

    /// <summary>
    /// Subscribed only while enabled, so language changes re-render the main-quest text.
    /// LocalizationManager.Instance must already exist at that point.
    /// </summary>
    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= HandleLanguageChanged;
    }

    void HandleLanguageChanged(string language)
    {
        // Before Connect there is no progress to re-render.
        if(this.playerLocalDataStorage != null)
        {
            SetMainQuestProgress(this.playerLocalDataStorage.mainQuestProgress);
        }
    }

    [Header("Quest Board Events")]
    public GameObject questBoardEventElementPrefab;

    /// <summary>
    /// At most one quest-board row exists at a time, and it is replaced on every floor entry.
    /// </summary>
    UI_HUDQuestElement_FromQuestBoard currentQuestBoardElement = null;
    Timer currentQuestBoardElementCheckTimer = new Timer(0.33f);

    bool questBoardEventUIAnimationPlaying = false;

    /// <summary>
    /// Runs on each floor entry. It clears the previous quest-board row, then creates a new one
    /// only when the floor data carries a quest-board event id, its stage is a grassland town
    /// stage, and that stage lists an event with that id. The matching FloorGenerator may be null
    /// if none has the floor's guid. Errors are logged, and UpdateQuest always runs afterwards so
    /// the panel reflects the removal or addition.
    /// </summary>
    void HandleEnteredFloor(string floor)
    {
        try
        {
            // A new floor brings a new event, so the clear animation may play again.
            questBoardEventUIAnimationPlaying = false;

            if (currentQuestBoardElement)
            {
                Destroy(currentQuestBoardElement.gameObject);
                currentQuestBoardElement = null;
            }

            if (DungeonManager.Instance && DungeonManager.Instance.generatedFloors.TryGetValue(floor, out FloorData floorData))
            {
                FloorGenerator gen = null;

                foreach (FloorGenerator g in FloorGenerator.FloorGenerators)
                {
                    if (g && g.guid == floorData.guid)
                    {
                        gen = g;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(floorData.questBoardEventId))
                {
                    StageEntity stage = DungeonManager.Instance.FindStage(floorData.stageName);

                    if (stage)
                    {
                        if (stage is StageEntity_GrasslandTown townStage)
                        {

                            GrasslandTownEventEntity boardEvent = townStage.nodeEvents.FirstOrDefault(e => e && e.id == floorData.questBoardEventId);

                            if (boardEvent)
                            {
                                UI_HUDQuestElement_FromQuestBoard newElement = Instantiate(questBoardEventElementPrefab, transform).GetComponent<UI_HUDQuestElement_FromQuestBoard>();

                                newElement.SetEvent(gen, boardEvent);

                                currentQuestBoardElement = newElement;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error handling quest board event: {e}");
        }

        UpdateQuest();
    }

    /// <summary>
    /// Replaces each non-space character with '▓' with probability ratio. The fixed seed gives the
    /// same pattern for the same string and ratio on every call. For example, ratio 0 returns the
    /// text unchanged, and ratio 1 replaces every non-space character.
    /// </summary>
    string CorruptText(string original, float ratio)
    {
        System.Random rnd = new System.Random(42);
        char[] corrupted = original.ToCharArray();
        for (int i = 0; i < corrupted.Length; i++)
        {
            if (corrupted[i] != ' ' && rnd.NextDouble() < ratio)
                corrupted[i] = '▓';
        }
        return new string(corrupted);
    }
}
