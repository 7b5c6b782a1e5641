/*
 * Builds and runs the hard mode panel in Unity. Awake makes one icon per active shard from
 * HardModeDatebase, placed in the column for its type, and one reward-list row per reward, keyed
 * by guid. OnOpened shows only unlocked shards. It then reads the saved list of received reward
 * guids to work out limitStage and the totals of received rewards, and refreshes rows, tooltip and
 * stage display. Clicking a shard sets currentSelectedShard, and the tab actions then step that
 * shard's saved level through ChangeShardLevel. Update fades the temple image, animates the reward
 * list's height and scroll, and blinks the overflow indicators.
 */
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Text;

public class UI_HardModePanel : UIBase, IUIPlayerSettable
{
    public float templeImageFadeDuration = 0.3f;
    [Header("Hard Mode")]
    public Transform demonShardContent;
    public Transform worldShardContent;
    public Transform planShardContent;
    public Transform templeShardContent;
    public CanvasGroup templeImageGroup;
    public EventReference qTempleActivateSound;
    /// <summary>
    /// Target for the temple image fade: UpdateTempleImageGroup sets it to 1 when the QTEMPLE level
    /// is at least 1 and to 0 otherwise, and Update moves the alpha toward it.
    /// </summary>
    private float templeImageTargetAlpha;
    public UI_HardModeShardIcon shardIconPrefab;
    /// <summary>
    /// Filled once in Awake with active shards only, so ChangeShardLevel's indexer expects the
    /// selected shard to be one of them.
    /// </summary>
    private Dictionary<HardModeShardEntity, UI_HardModeShardIcon> shardIcons = new Dictionary<HardModeShardEntity, UI_HardModeShardIcon>();
    public override bool MarksPlayerAsPreparing
    {
        get
        {
            // A missing IsInDungeon key counts as being outside a dungeon, so the getter returns
            // true.
            if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out int isInDungeon) && isInDungeon != 0)
            {
                return false;
            }

            return true;
        }
    }


    /// <summary>
    /// Null hides the tooltip and makes Update ignore the tab level input; it is cleared on both
    /// open and close.
    /// </summary>
    private HardModeShardEntity currentSelectedShard;



    [Header("Indicator")]
    public Image demonContentIndicator;
    public Image worldContentIndicator;
    public Image planContentIndicator;
    public Image templeContentIndicator;
    public ScrollRect demonScrollRect;
    public ScrollRect worldScrollRect;
    public ScrollRect planScrollRect;
    public ScrollRect templeScrollRect;
    public float blinkSpeed = 2f;
    public float floatDistance = 5f;
    private RectTransform demonContentIndicatorRect;
    private RectTransform worldContentIndicatorRect;
    private RectTransform planContentIndicatorRect;
    private RectTransform templeContentIndicatorRect;
    /// <summary>
    /// Phase of the shared sine wave, advanced every frame by UpdateAllContentIndicators.
    /// </summary>
    private float blinkTime = 0f;

    [Header("Tooltip")]
    public GameObject tooltip;
    public TextMeshProUGUI shardNameText;
    public TextMeshProUGUI shardTypeText;
    public TextMeshProUGUI shardDescriptionText;
    public TextMeshProUGUI shardLevelText;
    public GameObject[] shardLevelIcons;
    public LocalizedString shardTypeString_Demon = new LocalizedString("");
    public LocalizedString shardTypeString_World = new LocalizedString("");
    public LocalizedString shardTypeString_Plan = new LocalizedString("");
    public LocalizedString shardTypeString_Temple = new LocalizedString("");
    public LocalizedString shardLevelString = new LocalizedString("");


    [Header("HardMode Stage Info")]
    public Image stageValueFillImage;
    public Image nextRewardImage;
    public TextMeshProUGUI stageValueText;
    public TextMeshProUGUI needMoreStepText;
    public TextMeshProUGUI nextRewardText;
    public TextMeshProUGUI nextRewardOverText;
    public LocalizedString needMoreStepString = new LocalizedString("");
    public LocalizedString nextRewardOverString = new LocalizedString("");
    private PlayerAvatar targetPlayer;
    public void Connect(GameObject playerObject)
    {
        targetPlayer = playerObject.GetComponent<PlayerAvatar>();
    }
    public void Disconnect()
    {
        targetPlayer = null;
    }

    [Header("Stage Wrapper")]
    public GameObject completeStageWrapper;
    public GameObject stageWrapper;



    [Header("Reward List")]
    public RectTransform rewardListPanelParent;
    public RectTransform rewardListPanel;
    public LayoutElement rewardListViewPortElement;
    /// <summary>
    /// Cached in Awake; its minHeight is the collapsed height of the reward list.
    /// </summary>
    private LayoutElement rewardListPanelElement;
    public Transform rewardListContent;
    public ScrollRect rewardListScrollRect;
    public RectTransform earnedRewardView;
    public UI_HardModeRewardListIcon rewardListIconPrefab;
    public float rewardPanelAnimationDuration = 0.2f;
    /// <summary>
    /// Height currently applied to rewardListPanel.sizeDelta.y while it animates between collapsed
    /// and open.
    /// </summary>
    private float rewardPanelCurrentHeight = 0f;
    private Dictionary<string, UI_HardModeRewardListIcon> rewardListIcons = new Dictionary<string, UI_HardModeRewardListIcon>();
    /// <summary>
    /// Index into the rewards up to limitStage of the last one whose stage the try stage has
    /// reached; -1 means none, and the collapsed list then stays scrolled to the top.
    /// </summary>
    private int rewardListForcusTargetIndex = -1;
    /// <summary>
    /// Smallest stage among rewards not yet received, or the last reward's stage when all are
    /// received; set in OnOpened and used as the goal in UpdateHardModeStage.
    /// </summary>
    private int limitStage = 0;
    private bool isRewardListOpen = false;

    public LocalizedString passivePointText = new LocalizedString("");

    [Header("Clear Reward Text")]
    public TextMeshProUGUI clearRewardText;



    /// <summary>
    /// Set on the first open and consumed by the next Update, so the tutorial popup opens after
    /// OnOpened has finished.
    /// </summary>
    private bool isTutorialPopupOpen = false;

    protected override void Awake()
    {
        base.Awake();
        rewardListPanelElement = rewardListPanel.GetComponent<LayoutElement>();
        rewardPanelCurrentHeight = rewardListPanelElement.minHeight;
        // Indicators start hidden; UpdateIndicator shows them only while their column overflows.
        demonContentIndicator.gameObject.SetActive(false);
        worldContentIndicator.gameObject.SetActive(false);
        planContentIndicator.gameObject.SetActive(false);
        demonContentIndicatorRect = demonContentIndicator.GetComponent<RectTransform>();
        worldContentIndicatorRect = worldContentIndicator.GetComponent<RectTransform>();
        planContentIndicatorRect = planContentIndicator.GetComponent<RectTransform>();
        // The temple indicator is optional, so its rect stays null when none is assigned.
        if (templeContentIndicator != null)
        {
            templeContentIndicator.gameObject.SetActive(false);
            templeContentIndicatorRect = templeContentIndicator.GetComponent<RectTransform>();
        }

        int templeShardCount = 0;
        foreach (var shard in HardModeDatebase.GetAll())
        {
            if (shard.isActive)
            {
                UI_HardModeShardIcon iconClone = null;
                if (shard.shardType == EHardModeShardType.Demon)
                {
                    iconClone = Instantiate(shardIconPrefab, demonShardContent);
                }
                else if (shard.shardType == EHardModeShardType.World)
                {
                    iconClone = Instantiate(shardIconPrefab, worldShardContent);
                }
                else if (shard.shardType == EHardModeShardType.Plan)
                {
                    iconClone = Instantiate(shardIconPrefab, planShardContent);
                }
                else if (shard.shardType == EHardModeShardType.Temple)
                {
                    iconClone = Instantiate(shardIconPrefab, templeShardContent);
                    templeShardCount++;
                }

                // The OnShardClick callback routes clicks on the icon back here to select the
                // shard.
                iconClone.GetComponent<UI_HardModeShardIcon>().Set(shard, OnShardClick, this);
                shardIcons.Add(shard, iconClone);
            }
        }
        // The temple column is hidden entirely when no active temple shard exists.
        if (templeScrollRect != null)
        {
            templeScrollRect.gameObject.SetActive(templeShardCount > 0);
        }

        foreach (var reward in HardModeDatebase.FindAllReward())
        {
            var iconClone = Instantiate(rewardListIconPrefab, rewardListContent);
            iconClone.SetRewardEntity(reward);
            // Keyed by guid so that OnOpened can find each reward's row again.
            rewardListIcons.Add(reward.guid, iconClone);
        }
    }

    /// <summary>
    /// Adds axis (-1 or +1 from tab input) to the level saved under
    /// "HardModeShard_&lt;key&gt;_Level" and clamps it to 0..shardMaxLevel. For example, level 3
    /// with max 3 and axis +1 gives 4, clamped back to 3. currentSelectedShard must be non-null;
    /// Update checks this before calling.
    /// </summary>
    public void ChangeShardLevel(int axis)
    {
        var currentLevel = SaveManager.Current.GetInt("HardModeShard_" + currentSelectedShard.shardKey + "_Level", 0);
        var targetLevel = currentLevel + axis;
        if (targetLevel > currentSelectedShard.shardMaxLevel)
        {
            targetLevel = currentSelectedShard.shardMaxLevel;
        }
        if (targetLevel < 0)
        {
            targetLevel = 0;
        }

        if (targetLevel >= 0 && targetLevel <= currentSelectedShard.shardMaxLevel)
        {
            SaveManager.Current.SetInt("HardModeShard_" + currentSelectedShard.shardKey + "_Level", targetLevel);
            shardIcons[currentSelectedShard].UpdateDisplayLevel();
            UpdateTooltip();
            UpdateHardModeStage();
            UpdateTempleImageGroup(false);
            // Plays only when QTEMPLE crosses from below 1 to 1 or more, so later raises stay
            // silent, and only when a sound event is assigned.
            if (String.Equals(currentSelectedShard.shardKey, "QTEMPLE") && currentLevel < 1 && targetLevel >= 1 && !qTempleActivateSound.IsNull)
            {
                RuntimeManager.PlayOneShot(qTempleActivateSound);
            }
        }
    }
    void Update()
    {
        if (!IsOpened)
        {
            return;
        }

        if (templeImageGroup != null && !Mathf.Approximately(templeImageGroup.alpha, templeImageTargetAlpha))
        {
            // Rate in alpha per second, so a full 0 to 1 fade takes templeImageFadeDuration
            // seconds (0.3 gives about 3.33 per second); a zero duration makes the change happen
            // at once.
            float fadeSpeed = templeImageFadeDuration > 0f ? 1f / templeImageFadeDuration : float.MaxValue;
            templeImageGroup.alpha = Mathf.MoveTowards(templeImageGroup.alpha, templeImageTargetAlpha, fadeSpeed * Time.deltaTime);
        }


        if (rewardListPanel != null)
        {
            // The panel's preferred height follows its parent's current rect height.
            float rewardListPreferredHeight = rewardListPanelParent.rect.height;
            if (!Mathf.Approximately(rewardListPreferredHeight, rewardListPanelElement.preferredHeight))
            {
                rewardListPanelElement.preferredHeight = rewardListPreferredHeight;
            }

            // Places the earned-reward view 6 units above the panel's bottom, e.g. a preferred
            // height of 300 puts it at y = -294.
            float targetViewPosition = (rewardListPanelElement.preferredHeight - 6f) * -1;
            if (!Mathf.Approximately(targetViewPosition, earnedRewardView.anchoredPosition.y))
            {
                earnedRewardView.anchoredPosition = new Vector2(0f, targetViewPosition);
            }

            // The viewport gets what remains after 10 units and the earned view, e.g. 300 - 10 -
            // 50 = 240.
            var updatedPreferredHeight = rewardListPanelElement.preferredHeight - 10f - earnedRewardView.rect.height;
            if (!Mathf.Approximately(updatedPreferredHeight, rewardListViewPortElement.preferredHeight))
            {
                rewardListViewPortElement.preferredHeight = updatedPreferredHeight;
            }

            float targetHeight = isRewardListOpen ? rewardListPanelElement.preferredHeight : rewardListPanelElement.minHeight;
            // The speed is recomputed each frame from the remaining distance, so each frame covers
            // deltaTime / duration of what is left, giving an eased approach rather than a
            // constant speed.
            var movementVelocity = Mathf.Abs(targetHeight - rewardPanelCurrentHeight) / rewardPanelAnimationDuration;
            rewardPanelCurrentHeight = Mathf.MoveTowards(rewardPanelCurrentHeight, targetHeight, movementVelocity * Time.deltaTime);

            var anchor = rewardListPanel.sizeDelta;
            anchor.y = rewardPanelCurrentHeight;
            rewardListPanel.sizeDelta = anchor;

            // While collapsed, the list scroll is pinned every frame to the focused reward row, or
            // to the top when there is none.
            if (!isRewardListOpen)
            {
                if (rewardListForcusTargetIndex > -1)
                {
                    // 22 units of offset plus 23 per row; for example, index 2 scrolls to 68.
                    var moveToY = 22 + (23 * rewardListForcusTargetIndex);
                    rewardListScrollRect.content.anchoredPosition = new Vector2(0, moveToY);
                }
                else
                {
                    rewardListScrollRect.verticalNormalizedPosition = 1f;
                }
            }
        }

        if (isTutorialPopupOpen)
        {
            // Clearing the flag right after opening the popup shows the tutorial only once.
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenHardModeTutorialPopup(null);
            isTutorialPopupOpen = false;
        }
        if (currentSelectedShard != null && UIInputModule.current)
        {
            // The previous and next tab actions step the selected shard's level by one.
            if(UIInputModule.current.prevTabUIAction.action.WasPressedThisFrame())
            {
                ChangeShardLevel(-1);
            }
            if (UIInputModule.current.nextTabUIAction.action.WasPressedThisFrame())
            {
                ChangeShardLevel(1);
            }
        }

        UpdateAllContentIndicators();
    }

    public override void OnOpened()
    {
        GameObject firstSelectObject = null;
        // Locked shards are hidden, and the first unlocked icon in dictionary order becomes the
        // default selection before base.OnOpened runs.
        foreach (var entry in shardIcons)
        {
            var unlocked = entry.Key.IsUnlocked();
            entry.Value.gameObject.SetActive(unlocked);
            if (unlocked && firstSelectObject == null)
            {
                firstSelectObject = entry.Value.gameObject;
            }
        }
        defaultSelectable = firstSelectObject;

        base.OnOpened();
        // The flag defaults to true, so a fresh save shows the tutorial once and then stores
        // false.
        if (SaveManager.Current.GetBool("HardModePanel_FirstOpen", true))
        {
            SaveManager.Current.SetBool("HardModePanel_FirstOpen", false);
            isTutorialPopupOpen = true;
        }

        demonScrollRect.verticalNormalizedPosition = 1f;
        worldScrollRect.verticalNormalizedPosition = 1f;
        planScrollRect.verticalNormalizedPosition = 1f;
        if (templeScrollRect != null)
        {
            templeScrollRect.verticalNormalizedPosition = 1f;
        }
        var receivedRewardText = SaveManager.Current.GetString("HardModeReceivedReward", "");

        List<string> receivedRewardIDList;
        // An empty string becomes an empty list; splitting it would give one empty entry instead.
        if (string.IsNullOrEmpty(receivedRewardText))
        {
            receivedRewardIDList = new List<string>();
        }
        else
        {
            receivedRewardIDList = receivedRewardText.Split(',').ToList();
        }

        var allRewards = HardModeDatebase.FindAllReward();
        var rewardReceivedCache = new bool[allRewards.Count];
        var allRewardReceived = true;
        limitStage = allRewards[allRewards.Count - 1].stage;

        // Walking the rewards, every unreceived one lowers limitStage to its stage. For example,
        // stages 5, 10 and 15 with only the first received give limitStage 10.
        for (int i = allRewards.Count - 1; i >= 0; i--)
        {
            var reward = allRewards[i];
            if (receivedRewardIDList.Contains(reward.guid))
            {
                rewardReceivedCache[i] = true;
            }
            else
            {
                limitStage = Mathf.Min(reward.stage, limitStage);
                allRewardReceived = false;
            }
        }
        // Once every reward is received, the complete wrapper replaces the stage display.
        completeStageWrapper.SetActive(allRewardReceived);
        stageWrapper.SetActive(!allRewardReceived);

        for (int i = 0; i < allRewards.Count; i++)
        {
            var reward = allRewards[i];
            rewardListIcons[reward.guid].SetRewardEntity(reward);
            rewardListIcons[reward.guid].SetRewardState(rewardReceivedCache[i], limitStage);
        }
        isRewardListOpen = false;
        // The reward panel snaps to its collapsed height on open, without animating.
        rewardPanelCurrentHeight = rewardListPanelElement.minHeight;
        var minAnchor = rewardListPanel.sizeDelta;
        minAnchor.y = rewardPanelCurrentHeight;
        rewardListPanel.sizeDelta = minAnchor;

        if (allRewards.Count > 0)
        {
            int totalPassivePoint = 0;
            var statusInstances = new Dictionary<string, StatusInstance>();


            // Sums the passive points of received rewards and merges status rewards of the form
            // "name/value" by name. For example, "X/5" and "X/3" become one entity with value 8.
            foreach (var reward in allRewards)
            {
                if (receivedRewardIDList.Contains(reward.guid))
                {
                    switch (reward.rewardType)
                    {
                        case EHardModeRewardType.PassivePoint:
                            totalPassivePoint += reward.rewardPassivePoint;
                            break;
                        case EHardModeRewardType.StatueInstance:
                            var parseResult = reward.status.Split('/');
                            if (!int.TryParse(parseResult[1], out int decodeFailSafe))
                            {
                                // A value part that is not an integer ends OnOpened here, skipping
                                // the clear text, selection reset and refreshes below.
                                return;
                            }

                            if (!statusInstances.TryGetValue(parseResult[0], out var exist))
                            {
                                statusInstances[parseResult[0]] = StatusDatabase.CreateStatusEntity(parseResult[0], decodeFailSafe);
                            }
                            else
                            {
                                exist.SetValue(exist.Value + decodeFailSafe);
                            }
                            break;
                    }
                }
            }

            var str = new StringBuilder();
            if (totalPassivePoint > 0)
            {
                str.AppendLine(Loc.Convert(passivePointText.ToString(), "POINT", totalPassivePoint.ToString()));
            }

            foreach (var statusInstance in statusInstances.Values)
            {
                str.AppendLine(statusInstance.ToString(true, false, false));
            }
            // The combined lines are trimmed before keyword conversion, so no trailing newline
            // remains.
            clearRewardText.text = KeywordDatabase.Convert(str.ToString().Trim(), true, true, true);
        }
        else
        {
            clearRewardText.text = "";
        }


        // Reopening starts with no selection, so the tooltip is hidden.
        currentSelectedShard = null;
        foreach (var shardIcon in shardIcons.Values)
        {
            shardIcon.UpdateDisplayLevel();
        }

        UpdateTooltip();
        UpdateHardModeStage();
        // Instant, so the temple image does not fade in every time the panel opens.
        UpdateTempleImageGroup(true);
    }

    /// <summary>
    /// Instant sets the alpha directly; otherwise Update fades toward the target over
    /// templeImageFadeDuration.
    /// </summary>
    private void UpdateTempleImageGroup(bool instant)
    {
        if (templeImageGroup == null)
        {
            return;
        }

        var qTempleLevel = SaveManager.Current.GetInt("HardModeShard_QTEMPLE_Level", 0);
        templeImageTargetAlpha = qTempleLevel >= 1 ? 1f : 0f;

        if (instant)
        {
            templeImageGroup.alpha = templeImageTargetAlpha;
        }
    }

    public override void OnClosed()
    {
        // Closing sends the hard mode activation for the current race id and saves.
        base.OnClosed();
        currentSelectedShard = null;
        HardModeManager.Instance.ActivateHardModeOnServer(DungeonManager.Instance.raceId);
        SaveManager.Save(true, false);
    }

    private void OnShardClick(HardModeShardEntity shard)
    {
        currentSelectedShard = shard;
        UpdateTooltip();
        // Selecting a shard also collapses the reward list.
        isRewardListOpen = false;
    }

    public void UpdateHardModeStage()
    {
        var tryStage = HardModeManager.Instance.GetTryStage();
        // Fill is the try stage over limitStage, e.g. 6 / 10 = 0.6.
        stageValueFillImage.fillAmount = (float)tryStage / (float)limitStage;

        // Three cases: below limitStage shows the steps still needed (10 - 6 = 4); equal marks the
        // next reward in yellow; above turns both texts red and shows the excess (try 12 with
        // limit 10 shows 2).
        if (tryStage >= limitStage)
        {
            if (tryStage > limitStage)
            {
                stageValueText.color = Color.red;
                nextRewardText.color = Color.red;

                nextRewardOverText.gameObject.SetActive(true);
                nextRewardOverText.text = Loc.Convert(nextRewardOverString.ToString(), "LEVEL", (tryStage - limitStage).ToString());
            }
            else
            {
                stageValueText.color = Color.white;
                nextRewardText.color = Color.yellow;
                nextRewardOverText.gameObject.SetActive(false);
            }

            needMoreStepText.gameObject.SetActive(false);
            nextRewardText.gameObject.SetActive(true);
        }
        else
        {
            stageValueText.color = Color.white;
            needMoreStepText.gameObject.SetActive(true);
            nextRewardText.gameObject.SetActive(false);
            nextRewardOverText.gameObject.SetActive(false);
            needMoreStepText.text = Loc.Convert(needMoreStepString.ToString(), "LEVEL", (limitStage - tryStage).ToString());
        }


        stageValueText.text = tryStage.ToString();


        // The focus index is recomputed only while the list is collapsed. The search runs from the
        // end, so with stages 5, 10 and 15 and try stage 12 it stops at index 1.
        if (!isRewardListOpen)
        {
            var rewardsToLimitStage = HardModeDatebase.FindRewardUntilStage(limitStage);
            rewardListForcusTargetIndex = -1;
            for (int i = rewardsToLimitStage.Count - 1; i >= 0; i--)
            {
                if (rewardsToLimitStage[i].stage <= tryStage)
                {
                    rewardListForcusTargetIndex = i;
                    return;
                }
            }
        }
    }

    public void UpdateTooltip()
    {
        if (currentSelectedShard == null)
        {
            tooltip.SetActive(false);
        }
        else
        {
            tooltip.SetActive(true);
            shardNameText.text = KeywordDatabase.Convert(currentSelectedShard.aName.ToString(), false, false, true);
            shardNameText.color = currentSelectedShard.labelColor;
            switch (currentSelectedShard.shardType)
            {
                case EHardModeShardType.Demon:
                    shardTypeText.text = shardTypeString_Demon.ToString();
                    break;
                case EHardModeShardType.World:
                    shardTypeText.text = shardTypeString_World.ToString();
                    break;
                case EHardModeShardType.Plan:
                    shardTypeText.text = shardTypeString_Plan.ToString();
                    break;
                case EHardModeShardType.Temple:
                    shardTypeText.text = shardTypeString_Temple.ToString();
                    break;
            }

            // The saved level is clamped so that the description and icons never go past
            // shardMaxLevel.
            var shardLevel = SaveManager.Current.GetInt("HardModeShard_" + currentSelectedShard.shardKey + "_Level", 0);
            shardLevel = Mathf.Clamp(shardLevel, 0, currentSelectedShard.shardMaxLevel);


            var desc = currentSelectedShard.GetConvertedDescription(shardLevel);
            shardDescriptionText.text = KeywordDatabase.Convert(desc.Trim(), false, true, true);

            // All level icons are hidden, then the first shardMaxLevel are shown, with child 0
            // marking the reached levels. shardLevelIcons needs at least shardMaxLevel entries.
            foreach (var icon in shardLevelIcons)
            {
                icon.SetActive(false);
            }
            var stepCount = 0;
            for (var i = 0; i < currentSelectedShard.shardMaxLevel; i++)
            {
                shardLevelIcons[i].SetActive(i < currentSelectedShard.shardMaxLevel);
                if (i < shardLevel)
                {
                    shardLevelIcons[i].transform.GetChild(0).gameObject.SetActive(true);
                    // STEP sums the increases of the reached levels; for example, level 2 with
                    // increases [1, 2, 3] gives 3.
                    stepCount += currentSelectedShard.stepIncreasePerLevel[i];
                }
                else
                {
                    shardLevelIcons[i].transform.GetChild(0).gameObject.SetActive(false);
                }
            }
            var str = new Loc.KeywordValue[]
            {
                new Loc.KeywordValue("COUNT", shardLevel.ToString()),
                new Loc.KeywordValue("STEP", stepCount.ToString())
            };

            shardLevelText.text = Loc.Convert(shardLevelString.ToString(), str);
        }
    }

    /// <summary>
    /// All indicators share one phase: alpha swings between 0 and 1 while the offset swings by plus
    /// or minus floatDistance.
    /// </summary>
    private void UpdateAllContentIndicators()
    {
        blinkTime += Time.deltaTime * blinkSpeed;
        var alpha = (Mathf.Sin(blinkTime) + 1) * 0.5f;
        var yOffset = Mathf.Sin(blinkTime) * floatDistance;

        UpdateIndicator(demonScrollRect, EHardModeShardType.Demon, alpha, yOffset);
        UpdateIndicator(worldScrollRect, EHardModeShardType.World, alpha, yOffset);
        UpdateIndicator(planScrollRect, EHardModeShardType.Plan, alpha, yOffset);
        UpdateIndicator(templeScrollRect, EHardModeShardType.Temple, alpha, yOffset);
    }

    private void UpdateIndicator(ScrollRect scrollRect, EHardModeShardType shardType, float alpha, float yOffset)
    {
        if (!scrollRect || !scrollRect.isActiveAndEnabled)
        {
            return;
        }

        var contentHeight = scrollRect.content.rect.height;
        var viewportHeight = scrollRect.viewport.rect.height;
        var verticalNormalized = scrollRect.verticalNormalizedPosition;
        // Shown only when the content is taller than the viewport and the view is near the top
        // (above 0.95), hinting that more shards lie below.
        var isOverflow = contentHeight > viewportHeight && verticalNormalized > 0.95f;

        Image indicator = null;
        RectTransform indicatorRect = null;

        switch (shardType)
        {
            case EHardModeShardType.Demon:
                indicator = demonContentIndicator;
                indicatorRect = demonContentIndicatorRect;
                break;
            case EHardModeShardType.World:
                indicator = worldContentIndicator;
                indicatorRect = worldContentIndicatorRect;
                break;
            case EHardModeShardType.Plan:
                indicator = planContentIndicator;
                indicatorRect = planContentIndicatorRect;
                break;
            case EHardModeShardType.Temple:
                indicator = templeContentIndicator;
                indicatorRect = templeContentIndicatorRect;
                break;
        }

        // Covers a missing temple indicator, whose rect was never cached.
        if (indicator == null)
        {
            return;
        }

        indicator.gameObject.SetActive(isOverflow);
        if (isOverflow)
        {
            var alphaColor = indicator.color;
            alphaColor.a = alpha;
            indicator.color = alphaColor;
            var pos = indicatorRect.localPosition;
            pos.y = yOffset;
            indicatorRect.localPosition = pos;
        }
    }
    /// <summary>
    /// Toggles the list; on collapsing it recomputes the focus index, which is not refreshed while
    /// the list is open.
    /// </summary>
    public void OpenHardModeRewardList()
    {
        isRewardListOpen = !isRewardListOpen;
        if (!isRewardListOpen)
        {
            UpdateHardModeStage();
        }
    }
}
