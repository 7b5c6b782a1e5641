/*
 * Builds a scrollable, top-to-bottom world map of the dungeon's stages and floor nodes each time
 * the panel opens, and tears it down again on close. When opened, it creates one stage area per
 * sorted stage and stacks the areas vertically. It then draws lines along the player's visible
 * travel history, unlocks and links the floors the player can move to next, and scrolls to and
 * selects a default target. Clicks on nodes or board events ask the player avatar to change floor.
 * The host moves at once; other peers send a request. Each frame, Update scrolls with the right
 * stick and fades the stage label and background paper by which stage area overlaps the center
 * marker. It also closes the panel if the player enters battle. Closing is deferred: Close only
 * raises a flag that the mask animator's state machine turns into the close animation, which then
 * calls CloseAnimation. Connect must run before the panel opens, because opening and clicks
 * dereference the player avatar without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UI_NewWorldMapPanel : UIBase, IUIPlayerSettable
{
    #region Variables : Inspector
    [Header("Sound")]
    public FMODUnity.StudioEventEmitter[] moveSoundEvents = new FMODUnity.StudioEventEmitter[0];
    /// <summary>
    /// Played by MovementPing once for a matching floor node and once more for a matching board
    /// event.
    /// </summary>
    public FMODUnity.StudioEventEmitter floorClickSoundEvent;
    public RectTransform tooltipParent;
        
    /// <summary>
    /// When true, OnOpened makes every floor node interactable instead of locking them all.
    /// OnClosed resets it, so it affects only the opening it was set for.
    /// </summary>
    public bool openedForCheating;

    #region Inspector : Stage
    [Header("Stage Area")]
    public CanvasGroup label;
    public TextMeshProUGUI labelText;
    public Image bgPaper;
    /// <summary>
    /// Reference rect that Update tests against each stage area to decide which stage's name and
    /// background to show.
    /// </summary>
    public RectTransform center;
    /// <summary>
    /// Assigned by AddStage when it builds a grassland stage. OnOpened uses its position to scroll
    /// to the board while the stage's events are not yet cleared.
    /// </summary>
    public UI_NewWorldMapStageBoard boardObject;
    public ScrollRect scrollRect;
    #endregion

    #region Inspector : Content
    [Header("Content")]
    public RectTransform bgContent;
    #endregion

    #region Inspector : Line
    [Header("Line")]
    public RectTransform worldMapLinePrefab;
    public RectTransform worldMapChoiceLinePrefab;
    #endregion

    #region Inspector : Player
    [Header("Player")]
    public RectTransform player;
    /// <summary>
    /// Set by Connect and cleared by Disconnect. AddStage, OnOpened and both click handlers read it
    /// without a null check.
    /// </summary>
    private PlayerAvatar playerAvatar = null;
    /// <summary>
    /// Told cursor location 1 when the panel opens and 0 when it closes; both calls are skipped
    /// while it is null.
    /// </summary>
    private PlayerLocalDataStorage cursorStorage = null;

    /// <summary>
    /// Shown and moved onto a floor by MovementPing, hidden again in OnClosed.
    /// </summary>
    public RectTransform hostCursor;
    public Animator2D_Basic hostCursorAnimator;

    
    /// <summary>
    /// Moved to the last sibling on open so the cursors under it draw above the stage areas.
    /// </summary>
    public RectTransform cursorPool;
    public MultiplayerMouseCursor playerMouseCursorPrefab;
    #endregion

    #region Inspector : Mask Animation 
    [Header("Mask Animation")]
    public Animator2D_Basic maskAnimator;
    /// <summary>
    /// Read by the IDLE to CLOSE transition built in Start. OnOpened resets it, and Close sets it.
    /// </summary>
    private bool requestClose;
    #endregion

    [Header("Message")]
    public LocalizedString cantMoveIsInBattleString = new LocalizedString("SystemMessage_CantMove_IsInBattle");
    #endregion

    #region Variables : Container
    /// <summary>
    /// Filled by AddStage and positioned by AlignContents in this dictionary's enumeration order. A
    /// second Add with the same stage name throws, so ClearAll must run between openings.
    /// </summary>
    private Dictionary<string, RectTransform> stageAreas = new Dictionary<string, RectTransform>();  // stage name으로 동록하여 해당 스테이지 영역의 RectTransform 참조 관리
    /// <summary>
    /// Keyed by stage area rect rather than by name. This and stageNames are cleared at the start
    /// of OnOpened, not in ClearAll.
    /// </summary>
    private Dictionary<RectTransform, Sprite> stageBackgroundImages = new Dictionary<RectTransform, Sprite>();
    private Dictionary<RectTransform, LocalizedString> stageNames = new Dictionary<RectTransform, LocalizedString>();

    private Dictionary<string , UI_WorldMapStageElement> floorElements = new Dictionary<string, UI_WorldMapStageElement>(); // stage의 network guid로 추가된 노드 노드의 UI 요소에 UI_WorldMapStageElement 컴포넌트 참조
    private Dictionary<string , UI_NewWorldMapStageBoardEvent> boardEventElements = new Dictionary<string, UI_NewWorldMapStageBoardEvent>(); // stage의 network guid로 추가된 노드 노드의 UI 요소에 UI_NewWorldMapStageBoardEvent 컴포넌트 참조
    
    /// <summary>
    /// Keyed by stage name, not by floor guid, and filled only for grassland stages with at least
    /// two floors. The head floor is that stage's first floor.
    /// </summary>
    private Dictionary<string , UI_WorldMapStageElement> questBoardHeadFloorElements = new Dictionary<string, UI_WorldMapStageElement>(); // 퀘스트 게시판 헤드 층 노드 참조 
    /// <summary>
    /// Also keyed by stage name. It holds the stage's last floor, which OnOpened unlocks once
    /// enough board events are cleared.
    /// </summary>
    private Dictionary<string , UI_WorldMapStageElement> questBoardBossFloorElements = new Dictionary<string, UI_WorldMapStageElement>(); // 퀘스트 게시판 보스 층 노드 참조 

    private List<RectTransform> floorLines = new List<RectTransform>(); // 추가된 선을 참조

    /// <summary>
    /// Current scroll velocity, eased toward the stick's y value at rightStickScrollAcceleration
    /// per second.
    /// </summary>
    private float rightStickScrollSpeed = 0;
    [Header("Right Stick Scroll")]
    public float rightStickScrollMultiplier = 100;
    public float rightStickScrollAcceleration = 2.5f;


    /// <summary>
    /// Keyed by network id; the methods at the end of the class read and remove entries by that id.
    /// </summary>
    private Dictionary<uint, MultiplayerMouseCursor > playerMouseCursors = new Dictionary<uint, MultiplayerMouseCursor>();
    #endregion
        
    #region Unity Events
    /// <summary>
    /// Registers the single transition that lets the mask animator leave IDLE for CLOSE once
    /// requestClose is true.
    /// </summary>
    void Start()
    {
        List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE" , "CLOSE" , new FSMTransitionCriteria(() => requestClose)),
        };
        
        maskAnimator.SetTransition(transitions);
    }

    /// <summary>
    /// Reset in OnOpened so each opening plays its move sound once.
    /// </summary>
    private bool moveSoundPlayed = false;  // 이동 사운드 이미 재생했는지 여부
    /// <summary>
    /// A negative index means no move sound is played when the panel opens.
    /// </summary>
    private int targetMoveSound;
    private void Update()
    {
        // 우조이스틱 Up/Down 이벤트로 스크롤 지원
        if (UIInputModule.current)
        {
            // Read every frame while an input module exists; no clamp is applied to the resulting
            // scroll offset.
            var stickInput = UIInputModule.current.rightStickScrollAction.action.ReadValue<Vector2>();

            // With acceleration 2.5, speed goes from 0 to full tilt (1) in 0.4 seconds, so the
            // scroll ramps up instead of jumping.
            rightStickScrollSpeed = Mathf.MoveTowards(rightStickScrollSpeed, stickInput.y, (Time.deltaTime * rightStickScrollAcceleration));
        
            // At speed 1 and multiplier 100, the content moves 100 units per second. A positive
            // stick y lowers anchoredPosition.y.
            bgContent.anchoredPosition = new Vector2(0 , bgContent.anchoredPosition.y - (rightStickScrollSpeed * rightStickScrollMultiplier) * Time.deltaTime);
        }
        

        //전투중일 경우 처리
        if (playerAvatar != null && playerAvatar.IsInBattle)
        {
            // Close below only sets requestClose, so this branch repeats each frame until the
            // close animation finishes.
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cantMoveIsInBattleString.ToString() , 2.5f , false);
            
            Close();
            return;
        }

        // Waits until the panel is in the control stack, so the sound plays only once the panel
        // has control.
        if (UIManager.Instance.CurrentControlStack.Contains(this) && moveSoundPlayed == false)
        {
            if (targetMoveSound >= 0)
            {
                var sound = moveSoundEvents.SafeRandomAccess(targetMoveSound);
                if(sound)
                    sound.Play();
            }
            
            moveSoundPlayed = true;
        }

        bool labelCheck = false;
        bool bgImageCheck = false;
        
        //각 stage 영역과 레이블을 표시하기 위한 중심을 테스트하고 y + or - 된다면 해당 height영역에 근접했다 판단
        foreach (var stageArea in stageAreas)
        {
            // Stage areas can be destroyed by ClearAll; this skips any entry whose object no
            // longer exists.
            if(stageArea.Value == null)
                continue;

            if (stageArea.Value.Overlaps(center))
            {
                if (stageBackgroundImages.TryGetValue(stageArea.Value , out var backgroundImage))
                {
                    bgImageCheck = true;
                    bgPaper.sprite = backgroundImage;
                }

                if (stageNames.TryGetValue(stageArea.Value, out var stageName))
                {
                    // The localized stage name is passed through KeywordDatabase.Convert before
                    // display.
                    labelText.text = KeywordDatabase.Convert(stageName.ToString());
                    labelCheck = true;
                }
            }
        }

        float labelAlpha = label.alpha;
        if (labelCheck)
        {
            // At 2 per second, a full fade in or out takes 0.5 seconds; the value is clamped to
            // the 0..1 range.
            labelAlpha += Time.deltaTime * 2;
            if (labelAlpha > 1)
            {
                labelAlpha = 1;
            }
        }
        else
        {
            labelAlpha -= Time.deltaTime * 2;
            if (labelAlpha < 0)
            {
                labelAlpha = 0f;
            }
        }
        label.alpha = labelAlpha;

        var bgAlpha = bgPaper.color;

        if (bgImageCheck)
        {
            bgAlpha.a += Time.deltaTime * 2;
            if (bgAlpha.a > 1)
            {
                bgAlpha.a = 1;
            }
        }
        else
        {
            // The paper fades out at 7 per second, about 0.14 seconds in all, faster than its
            // 0.5-second fade-in.
            bgAlpha.a -= Time.deltaTime * 7; // magic number.
            if (bgAlpha.a < 0)
            {
                bgAlpha.a = 0;
            }
        }
        
        bgPaper.color = bgAlpha;

        // C#'s % keeps the dividend's sign, so the offset stays within one 360-unit period. For
        // example, y = 900 gives 180 and y = -500 gives -140, so the paper tiles seem to scroll
        // with the content.
        bgPaper.rectTransform.anchoredPosition = new Vector2(0, bgContent.anchoredPosition.y % -360);
    }

    /// <summary>
    /// Caches the avatar and local data storage from the player object; both may be absent, and
    /// GetComponent then leaves null.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        cursorStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
    }

    public void Disconnect()
    {
        playerAvatar = null;
        cursorStorage = null;
    }
    
    /// <summary>
    /// Stored for the next opening; Update plays moveSoundEvents at this index once the panel has
    /// control.
    /// </summary>
    public void SetMoveSound(int idx)
    {
        targetMoveSound = idx;
    }
    #endregion

    #region Overrided Functions
    public override void OnOpened()
    {
        base.OnOpened();
        
        // 멀티플레이입니다.
        if (cursorStorage)
        {
            // Marks the local cursor location as the world map (1); OnClosed sets it back to 0.
            cursorStorage.SerCursorLocation(1);
        }

        // Cleared here because ClearAll leaves these two maps alone; AddStage refills them below.
        stageBackgroundImages.Clear();
        stageNames.Clear();
        
        requestClose = false;
        
        // Every stage must be added before AlignContents runs, because AlignContents reads each
        // area's final height to stack them.
        foreach (var stage in DungeonManager.Instance.sortedStages)
        {
            AddStage(stage);
        }
        AlignContents();

        if (maskAnimator)
        {
            // Restarts the mask animation at its entry state, so a panel that closed before opens
            // again from IDLE.
            maskAnimator.SetEntryState();
        }
        
        UIManager.Instance.GetElement<UI_HUDMapViewer>().HideMinimap();
        UIManager.Instance.GetElement<UI_LevelUpIndicator>().Hide(true);
        UIManager.Instance.GetElement<UI_HardModeIndicator>().Hide(true);

        // Keeps only history floors that are generated and not hidden, in travel order.
        List<FloorData> floorHistoryDatas = new List<FloorData>();
        for (int i = 0; i < playerAvatar.floorTravelHistory.Count; i++)
        {
            if (DungeonManager.Instance.generatedFloors.TryGetValue(playerAvatar.floorTravelHistory[i], out var floorData))
            { 
                if(floorData.isHidden == false)
                    floorHistoryDatas.Add(floorData);
            }
        }
        
        if (floorHistoryDatas.Count > 1)
        {
            for (int i = 0; i < floorHistoryDatas.Count - 1; i++)
            {
                var from = floorHistoryDatas[i];
                var to = floorHistoryDatas[i + 1];

                // A line is drawn only when both floors have nodes; for example, Infinity stages
                // build only some of their floors.
                if (floorElements.TryGetValue(from.guid, out var fromNode) &&
                    floorElements.TryGetValue(to.guid, out var toNode))
                {
                    // The node position is added to its stage area's offset, then moved down by
                    // half the node height. For example, a node at y -100 with height 80 in an
                    // area at y -600 gives y -740.
                    var fromPos = fromNode.rectTransform.anchoredPosition + stageAreas[from.stageName].anchoredPosition;
                    fromPos -= new Vector2(0 , fromNode.rectTransform.sizeDelta.y * .5f);
                    var toPos = toNode.rectTransform.anchoredPosition + stageAreas[to.stageName].anchoredPosition;
                    toPos -= new Vector2(0, toNode.rectTransform.sizeDelta.y * .5f);

                    floorLines.Add(CreateLine(worldMapLinePrefab, bgContent, fromPos, toPos));
                }
            }
        }


        foreach (var floorElement in floorElements)
        {
            floorElement.Value.UpdateData();
            // Every node starts locked unless the panel was opened for cheating; the steps below
            // unlock only the reachable targets.
            floorElement.Value.SetInteractable(openedForCheating);
        }

        // Any exception in the focus steps is logged, and the rest of OnOpened still runs: sibling
        // order, sound reset and paper size.
        try
        {
            // 초기 포커싱
            bool selectionbySetted = false;
            
            // If the player has no recorded position, nothing is focused or unlocked beyond the
            // cheating case.
            if (DungeonManager.Instance.eachPlayersPosition.TryGetValue(playerAvatar.netIdentity.netId, out var currentFloorGuid))
            {
                StageEntity stageEntity = null;

                if (DungeonManager.Instance.generatedFloors.TryGetValue(currentFloorGuid, out var floorData))
                {
                    stageEntity = DungeonManager.Instance.FindStage(floorData.stageName);
                }

                if (stageEntity && stageEntity is StageEntity_GrasslandTown grasslandStage)
                {
                    // The middle floors of a grassland stage are board events, not floor nodes. A
                    // player standing on one is marked at the stage's head floor instead.
                    if (floorElements.TryGetValue(currentFloorGuid, out var ele))
                    {
                        // Snaps to the node's world position, then moves down by half the node's
                        // height in anchored space.
                        player.position = ele.transform.position;
                        Vector2 pos = player.anchoredPosition;
                        pos -= new Vector2(0, ele.rectTransform.sizeDelta.y*.5f);
                        player.anchoredPosition = pos;
                    }
                    else if(questBoardHeadFloorElements.TryGetValue(floorData.stageName , out var ele2))
                    {
                        player.position = ele2.transform.position;
                        Vector2 pos = player.anchoredPosition;
                        pos -= new Vector2(0, ele2.rectTransform.sizeDelta.y*.5f);
                        player.anchoredPosition = pos; 
                    }
                
                    // 교류 조건으로 계산할 이벤트 방 클리어여부
                    bool condition = false;
                    int clearedCount = 0;
                    // Counts cleared board events against the stage's goal. For example, with
                    // eventCountToClear 3 and two cleared, the board stays in focus.
                    foreach (var kv in boardEventElements)
                    {
                        if (kv.Value.IsCleared)
                        {
                            clearedCount++;
                        }
                    }

                    if (clearedCount >= grasslandStage.eventCountToClear)
                        condition = true;

                    if (condition == false)
                    {
                        if (selectionbySetted == false)
                        {
                            Debug.Log("게시판 포커싱");
                        
                            // 게시판 객체 x전체 랭크 y
                            var pos = boardObject.rectTransform.anchoredPosition + stageAreas[floorData.stageName].anchoredPosition;
                            pos -= new Vector2(0, boardObject.rectTransform.sizeDelta.y * .33f); //보드의 높이 = 나가는 문 + 3분지 1 하면서 
                        
                            // Sets the content so this point lands at -180. For example, pos.y
                            // -1200 gives 1020, and 1020 - 1200 = -180.
                            bgContent.anchoredPosition = new Vector2(0, -pos.y - 180);

                            //첫번째 이벤트로 포커싱
                            foreach (var kv in boardEventElements)
                            {
                                if (kv.Value.IsCleared == false)
                                {
                                    defaultSelectable = kv.Value.gameObject;
                                    selectionbySetted = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Looked up by the entity's name, which must match the stage string that
                        // AddStage used as the key.
                        if (questBoardBossFloorElements.TryGetValue(stageEntity.name, out var element))
                        {
                            Debug.Log("보스 층 포커싱");
                            
                            if (selectionbySetted == false)
                            {
                                //게시판 이벤트 보스 던전 floor로 이어지는 엘리베이터 y
                                var pos = element.rectTransform.anchoredPosition +
                                          stageAreas[floorData.stageName].anchoredPosition;
                                pos -= new Vector2(0, element.rectTransform.sizeDelta.y * .5f);
                                
                                // The boss floor becomes the only target: it is unlocked and
                                // selected, and every board event is locked below.
                                element.SetInteractable(true);
                                
                                defaultSelectable = element.gameObject;
                                selectionbySetted = true;
                                
                                bgContent.anchoredPosition = new Vector2(0, -pos.y - 180);

                                foreach (var kv in boardEventElements)
                                {
                                    kv.Value.SetInteractable(false);
                                }
                            }
                        }
                        else
                        {
                            Debug.LogError("보스 층 요소를 찾을 수 없습니다.");
                        }
                    }
                }
                else
                {
                    // Floors outside grassland stages are always nodes, so only the direct lookup
                    // is used to place the marker.
                    if (floorElements.TryGetValue(currentFloorGuid, out var ele))
                    {
                        player.position = ele.transform.position;
                        Vector2 pos = player.anchoredPosition;
                        pos -= new Vector2(0, ele.rectTransform.sizeDelta.y * .5f);
                        player.anchoredPosition = pos;
                    }


                    // Where the floor ends its stage, the choice is the first floor of the race's next
                    // stage (the stair made it).
                    var nextStage = DungeonManager.Instance.FindNextStage(floorData);
                    var nextFloors = nextStage ? DungeonManager.Instance.GetAllFloorInStage(nextStage.name).Take(1).Select(f => f.guid) : floorData.connectionToOtherFloors;
                    foreach (var guid in nextFloors)
                    {
                        // Indexing this way expects every connected floor to be generated; a
                        // missing one throws, and the catch below logs it.
                        var floor = DungeonManager.Instance.generatedFloors[guid];
                        // Each reachable floor is unlocked even if the line below cannot be drawn
                        // for it.
                        if (floorElements.TryGetValue(guid, out var connectedNode))
                            connectedNode.SetInteractable(true);

                        if (floorElements.TryGetValue(currentFloorGuid, out var fromNode) &&
                            floorElements.TryGetValue(guid, out var toNode))
                        {
                            var fromPos = fromNode.rectTransform.anchoredPosition + stageAreas[floorData.stageName].anchoredPosition; //월드맵 y 계산
                            fromPos -= new Vector2(0, fromNode.rectTransform.sizeDelta.y * .5f);
                            var toPos = toNode.rectTransform.anchoredPosition + stageAreas[floor.stageName].anchoredPosition;// 월드맵 y 계산
                            toPos -= new Vector2(0, toNode.rectTransform.sizeDelta.y * .5f);

                            // Choice lines use the second prefab so they can look different from
                            // history lines.
                            floorLines.Add(CreateLine(worldMapChoiceLinePrefab, bgContent, fromPos, toPos));

                            if (selectionbySetted == false)
                            {
                                //선택 지점으로 포커싱
                                var pos= (fromPos.y + toPos.y) / 2f;
                                pos += 180;
                                bgContent.anchoredPosition = new Vector2(0, -pos);
                                
                                // Only the first reachable floor is selected; later ones still get
                                // lines and are unlocked.
                                defaultSelectable = toNode.gameObject;
                                selectionbySetted = true;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("월드맵 패널 초기화 도중, 현재 층과 관련한 이벤트 활성화 과정에서 오류가 발생했습니다.");
            Debug.LogError(e);
        }
        
        
        // Lines are inserted as first siblings, so moving these two last keeps cursors and the
        // player marker above nodes and lines.
        cursorPool.SetAsLastSibling();
        player.SetAsLastSibling();

        moveSoundPlayed = false;
        
        // Rounds the panel height up to whole 180-unit rows and adds two more. For example, height
        // 1000 gives ceil(5.56) = 6, plus 2, times 180 = 1440, which leaves room for the shift
        // applied in Update.
        var size = (180f * (Mathf.CeilToInt(rectTransform.rect.height / 180f) + 2));
        
        bgPaper.rectTransform.sizeDelta = new Vector2(bgPaper.rectTransform.sizeDelta.x, size);
    }

    /// <summary>
    /// Undoes OnOpened: the cursor location goes back to 0, the host cursor is hidden, all map
    /// objects are destroyed, the cheat flag is cleared, and the HUD indicators return.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        
        if(cursorStorage)
            cursorStorage.SerCursorLocation(0);

        
        hostCursor.gameObject.SetActive(false);
        
        ClearAll();
        
        openedForCheating = false;
        
        UIManager.Instance.GetElement<UI_HUDMapViewer>().ShowMinimap();
        UIManager.Instance.GetElement<UI_LevelUpIndicator>().Hide(false);
        UIManager.Instance.GetElement<UI_HardModeIndicator>().Hide(false);
    }

    /// <summary>
    /// Does not close at once; the flag lets the mask animator play its close animation, which ends
    /// by calling CloseAnimation.
    /// </summary>
    public override void Close()
    {
        requestClose = true;
    }

    // 닫힐 때 애니메이션에서 호출
    public void CloseAnimation()
    {
        base.Close(); //요청하고 닫힙니다.
    }
    #endregion


    #region Member Functions
    /// <summary>
    /// Creates one stage area under the content and fills it with nodes according to the stage
    /// type. The area's height becomes the depth of its lowest child.
    /// </summary>
    public void AddStage(string stage)
    {
        StageEntity playerCurrentStageEntity = null;
        // The player's current stage, if known, is used below to lock board events that belong to
        // other stages.
        if (DungeonManager.Instance.eachPlayersPosition.TryGetValue(playerAvatar.netIdentity.netId, out var playerFloorGuid))
        {
            if (DungeonManager.Instance.generatedFloors.TryGetValue(playerFloorGuid, out var floordata))
            {
                playerCurrentStageEntity = DungeonManager.Instance.FindStage(floordata.stageName);
            }
        }
        
        var stageGo = new GameObject("StageUI_" + stage, typeof(RectTransform));
        var rt = stageGo.GetComponent<RectTransform>();
        rt.SetParent(bgContent, false);
        // Anchoring and pivoting at the top center lets AlignContents stack areas downward with
        // negative y values.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(.5f, 1);
        // This only ever grows the content height; AlignContents later sets the final height.
        bgContent.sizeDelta = new Vector2(bgContent.sizeDelta.x , Mathf.Max(bgContent.sizeDelta.y , Mathf.Abs(rt.anchoredPosition.y) + rt.sizeDelta.y));

        stageAreas.Add(stage, rt);
        
        var entity = DungeonManager.Instance.FindStage(stage);
        if (entity)
        {
            // A stage name and background are stored only when the stage entity is found;
            // otherwise Update shows neither for this area.
            stageNames[rt] = entity.aName;

            if (entity.worldMapBackgroundSprite)
            {
                stageBackgroundImages[rt] = entity.worldMapBackgroundSprite;
            }
        }
        
        // Tracks the lowest bottom edge (most negative y) of the children laid out so far. For
        // example, a node at y -300 with height 120 gives -420, and the area height becomes 420.
        float minHeight = 0;
        
        if (entity is StageEntity_GrasslandTown grasslandTown)
        {
            List<FloorData> floorNodes = DungeonManager.Instance.GetAllFloorInStage(stage);
            
            // A grassland stage needs at least two floors: the first and last become nodes, and
            // those in between become board events. With fewer, the area gets no children and zero
            // height.
            if(floorNodes.Count >= 2)
            {
                //1.층을 생성
                var firstFloorData = floorNodes[0];
                var firstFloorElement = CreateFloorElements(firstFloorData , rt ,firstFloorData.nodeAnchoredPositionX , firstFloorData.nodeAnchoredPositionY);
                floorElements.Add(firstFloorData.guid , firstFloorElement);
                minHeight = Mathf.Min(minHeight , firstFloorElement.rectTransform.anchoredPosition.y - firstFloorElement.rectTransform.sizeDelta.y);
                
                //2.게시판 객체를 이벤트를 배치하여 생성 - 이벤트 아이템을 적절하게 배치해야함
                //3.게시판의 총 높이 계산
                var tempObject = Instantiate(grasslandTown.questSelectionBoardPrefab, rt);
                boardObject = tempObject.GetComponent<UI_NewWorldMapStageBoard>();
                                        
                // The board is centered horizontally, one distanceBetweenNodes below the lowest
                // edge so far.
                boardObject.rectTransform.anchoredPosition = new Vector2(0 , minHeight - grasslandTown.distanceBetweenNodes);
                
                minHeight = Mathf.Min(minHeight, boardObject.rectTransform.anchoredPosition.y - boardObject.rectTransform.sizeDelta.y);

                int visitedCount = 0;
                // Skips the first and last floors, which are built as nodes; hidden middle floors
                // get no board event.
                for (int i = 1; i < floorNodes.Count - 1; i++)
                {
                    //이벤트 표시
                    if(floorNodes[i].isHidden) continue;
                    
                    // The event entity may be null when no entry has a matching id; it is passed
                    // on to SetEvent as is.
                    var eventEntity = grasslandTown.nodeEvents.FirstOrDefault(e => e && e.id == floorNodes[i].questBoardEventId);
                    
                    var floorData = floorNodes[i];

                    // Visited events are counted and passed to the board with the stage's clear
                    // goal.
                    var visited = playerAvatar.floorTravelHistory.Contains(floorData.guid);

                    if (visited)
                    {
                        visitedCount++;
                    }
                    var guiObject = Instantiate(grasslandTown.questSelectionBoardEventPrefab, boardObject.content);
                    var guiElement = guiObject.GetComponent<UI_NewWorldMapStageBoardEvent>();
                    guiElement.SetEvent(eventEntity , floorData.mainEventType , floorData.threatType , floorData , visited);
                    guiElement.OnClick += HandleBoardEventClicked;
                    boardEventElements.Add(floorData.guid , guiElement);

                    // Events stay usable only while the player is in this stage or the player's
                    // stage is unknown.
                    if (playerCurrentStageEntity != null && playerCurrentStageEntity != entity)
                    {
                        guiElement.SetInteractable(false);
                    }
                }
                
                boardObject.SetVisitedEventCount(grasslandTown.eventCountToClear , visitedCount);
                // The layout is rebuilt so the board's size includes the newly added events before
                // minHeight is recomputed.
                LayoutRebuilder.ForceRebuildLayoutImmediate(boardObject.rectTransform);
                
                minHeight = Mathf.Min(minHeight, boardObject.rectTransform.anchoredPosition.y - boardObject.rectTransform.sizeDelta.y);
                
                //4. 마지막 층 Generate
                var lastFloorData = floorNodes[floorNodes.Count - 1];
                // The last floor ignores its stored Y and sits one distanceBetweenNodes below the
                // board's bottom edge.
                var lastFloorElement = CreateFloorElements(lastFloorData , rt , lastFloorData.nodeAnchoredPositionX , minHeight - grasslandTown.distanceBetweenNodes);
                floorElements.Add(lastFloorData.guid , lastFloorElement);
                
                minHeight = Mathf.Min(minHeight , lastFloorElement.rectTransform.anchoredPosition.y - lastFloorElement.rectTransform.sizeDelta.y);

                questBoardHeadFloorElements.Add(stage , firstFloorElement);
                questBoardBossFloorElements.Add(stage , lastFloorElement);
            }
        }
        else if (entity is StageEntity_Infinity infinity)
        {
            // Only floors where some player stands, plus their visible connections within this
            // stage, are shown. Each y is then shifted by maxY so the highest shown floor sits at
            // 0: stored 500 and 300 become 0 and -200.
            var maxY = float.MinValue;
            HashSet<string> playerFloorGuids = new HashSet<string>();
            foreach (var spawner in PlayerSpawner.MultiplayerList)
            {
                playerFloorGuids.Add(spawner.PlayerAvatar.currentFloorGuid);
            }

            var generate = DungeonManager.Instance.GetAllFloorInStage(stage);
            
            List<FloorData> toFind = new List<FloorData>();

            foreach (var guid in playerFloorGuids)
            {
                // A player's own floor is added only if it belongs to this stage. Its connections
                // are always scanned, but only those in this stage and not hidden are added.
                if(DungeonManager.Instance.generatedFloors.TryGetValue(guid , out var floorData) && floorData.isHidden == false)
                {
                    bool find = false;
                    // Duplicates are removed with a linear scan over the floors found so far.
                    foreach (var floodData in toFind)
                    {
                        if (floodData.guid == floorData.guid)
                        {
                            find = true;
                            break;
                        }
                    }
                    if (find == false && floorData.stageName == stage)
                    {
                        maxY = Mathf.Max(maxY , floorData.nodeAnchoredPositionY);
                        toFind.Add(floorData);
                    }
                    
                    foreach (var floorGuid in floorData.connectionToOtherFloors)
                    {
                        if(DungeonManager.Instance.generatedFloors.TryGetValue(floorGuid , out var floorChildData) && floorChildData.isHidden == false && floorChildData.stageName == stage)
                        {
                            bool found = false;
                            foreach (var floodData in toFind)
                            {
                                if (floodData.guid == floorChildData.guid)
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (found == false)
                            {
                                maxY = Mathf.Max(maxY , floorChildData.nodeAnchoredPositionY);
                                toFind.Add(floorChildData);
                            }
                        }
                    }
                }
            }

            // If no floor was found, maxY stays at float.MinValue, this loop does nothing, and the
            // area height stays 0.
            foreach (var floorData in toFind)
            {
                var guiElement = CreateFloorElements(floorData , rt , floorData.nodeAnchoredPositionX , floorData.nodeAnchoredPositionY - maxY);
                floorElements.Add(floorData.guid , guiElement);
                minHeight = Mathf.Min(minHeight , guiElement.rectTransform.anchoredPosition.y - guiElement.rectTransform.sizeDelta.y);
            }
        }
        else
        {
            foreach (var floorData in DungeonManager.Instance.GetAllFloorInStage(stage))
            {
                // Other stage types show every visible floor at its stored position.
                if(floorData.isHidden) continue;
                var guiElement = CreateFloorElements(floorData , rt , floorData.nodeAnchoredPositionX , floorData.nodeAnchoredPositionY);
                floorElements.Add(floorData.guid , guiElement);
                minHeight = Mathf.Min(minHeight , guiElement.rectTransform.anchoredPosition.y - guiElement.rectTransform.sizeDelta.y);
            }
        }
        
        
        // The area has zero width because its anchors meet at a single point; its height is the
        // depth of its lowest child.
        rt.sizeDelta = new Vector2(0 , -minHeight);
    }

    /// <summary>
    /// Finds the floor's generator prefab, instantiates the node prefab it picks for the floor's
    /// seed, places the node and subscribes its click. Returns null after logging an error if the
    /// prefab is missing.
    /// </summary>
    UI_WorldMapStageElement CreateFloorElements(FloorData floorNode, RectTransform parent, float x, float y)
    {
        var loader = RaceDatabase.FindFloorGeneratorPrefabObject(floorNode.prefabAssetId);
        if (!loader)
        {
            Debug.LogError($"FloorGenerator 프리팹을 찾을 수 없습니다. {floorNode.prefabAssetId}");
            return null;
        }

        var floorGenerator = loader.GetComponent<FloorGenerator>();
        
        var floorObject = Instantiate(floorGenerator.GetFloorNodePrefab(floorNode.seed), parent).GetComponent<UI_WorldMapStageElement>();
        floorObject.SetFloor(floorNode , floorGenerator);
        floorObject.rectTransform.anchoredPosition = new Vector2(x, y);
        // This handler is removed again in ClearAll before the node is destroyed.
        floorObject.OnClick += HandleStageElementClicked;
        return floorObject;
    }

    /// <summary>
    /// Destroys every object built while opening and unsubscribes the click handlers; Unity's
    /// Destroy takes effect at the end of the frame. Clears all containers except
    /// stageBackgroundImages and stageNames, which OnOpened clears instead.
    /// </summary>
    public void ClearAll()
    {
        if (boardObject)
        {
            Destroy(boardObject.gameObject);
            boardObject = null;
        }

        foreach (var kv in stageAreas)
        {
            Destroy(kv.Value.gameObject);
        }

        stageAreas.Clear();

        foreach (var ln in floorLines)
        {
            Destroy(ln.gameObject);
        }

        floorLines.Clear();
        
        foreach (var kv in boardEventElements)
        {
            kv.Value.OnClick -= HandleBoardEventClicked;
            Destroy(kv.Value.gameObject);
        }

        boardEventElements.Clear();
        
        foreach (var kv in floorElements)
        {
            kv.Value.OnClick -= HandleStageElementClicked;
            Destroy(kv.Value.gameObject);
        }

        floorElements.Clear();
        
        questBoardHeadFloorElements.Clear();
        questBoardBossFloorElements.Clear();
    }

    /// <summary>
    /// Stacks the areas downward with a 90-unit gap after each one. For example, heights 400 and
    /// 600 give y 0 and -490, and a total height of 400 + 90 + 600 + 90 = 1180.
    /// </summary>
    public void AlignContents()
    {
        float height = 0;
        
        foreach (var kv in stageAreas)
        {
            kv.Value.anchoredPosition = new Vector2(0, height);

            height -= kv.Value.sizeDelta.y;

            height -= 90;
        }
        
        SetWorldMapSize( -height );
    }

    public void SetWorldMapSize(float height)
    {
        var size = bgContent.sizeDelta;
        size.y = height;
        bgContent.sizeDelta = size;
    }

    /// <summary>
    /// Maps an index to its offset from the middle, using integer division. With maxCount 5,
    /// indexes 0..4 give -2..2; with maxCount 4, the offset is 1, so the results are -1..2.
    /// </summary>
    public int GetCenteredIndex(int maxCount, int idx)
    {
        if (maxCount <= 0)
        {
            throw new ArgumentException("maxCount는 0보다 커야합니다.");
        }

        if(idx < 0 || idx >= maxCount)
        {
            throw new ArgumentException("idx는 0 이상 maxCount 미만이어야합니다.");
        }

        int offset = (maxCount - 1) / 2;
        return idx - offset;
    }

    /// <summary>
    /// The host calls MoveFloorViaWorldmap directly with the "FLOORSTARTING" argument; other peers
    /// call MoveToFloorAppeal with the event's floor guid instead.
    /// </summary>
    void HandleBoardEventClicked(UI_NewWorldMapStageBoardEvent boardEvent)
    {
        Debug.Log("Board Event Clicked");
        
        if (playerAvatar.isServer)
        {
            playerAvatar.MoveFloorViaWorldmap(boardEvent.floor.guid , true , "FLOORSTARTING");
        }
        else
        {
            playerAvatar.MoveToFloorAppeal(boardEvent.floor.guid);
        }
    }

    /// <summary>
    /// Follows the same host-versus-peer split as board events, using the clicked node's floor
    /// guid.
    /// </summary>
    void HandleStageElementClicked(UI_WorldMapStageElement stage)
    {
        Debug.Log("Next Floor Clicked");
        
        if (playerAvatar.isServer)
        {
            playerAvatar.MoveFloorViaWorldmap(stage.floor.guid , true , "FLOORSTARTING");
        }
        else
        {
            playerAvatar.MoveToFloorAppeal(stage.floor.guid);
        }
    }

    /// <summary>
    /// Shows where a move goes: a floor node gets the host cursor, the overlay and the click sound.
    /// A board event gets only the overlay and the sound.
    /// </summary>
    public void MovementPing(string floorGuid)
    {
        if (floorElements.TryGetValue(floorGuid, out var floor))
        {
            hostCursor.gameObject.SetActive(true);
            hostCursor.position = floor.rectTransform.position;
            hostCursor.SetAsLastSibling();
            hostCursorAnimator.SetEntryState();
            floor.ActiveWhiteOverlay();
                
            floorClickSoundEvent.Play();
        }


        if (boardEventElements.TryGetValue(floorGuid, out var boardEvent))
        {
            boardEvent.ActiveWhiteOverlay();
            floorClickSoundEvent.Play();
        }
        
    }
    

    /// <summary>
    /// Like MovementPing but quieter: it shows only the white overlay, with no cursor and no sound.
    /// </summary>
    public void MovementAppeal(string floorGuid)
    {
        if (floorElements.TryGetValue(floorGuid, out var floor))
        {
            floor.ActiveWhiteOverlay();
        }


        if (boardEventElements.TryGetValue(floorGuid, out var boardEvent))
        {
            boardEvent.ActiveWhiteOverlay();
        }
    }

    /// <summary>
    /// Each line is inserted first among its siblings so it draws behind the nodes. It starts at
    /// from, its height is the distance between the points, and its z rotation comes from the
    /// direction vector. For example, from (0,0) to (0,-300) gives length 300.
    /// </summary>
    RectTransform CreateLine(RectTransform prefab , RectTransform parent , Vector2 from, Vector2 to)
    {
        var lineObj = Instantiate(prefab);
        lineObj.SetParent(parent, false);
        lineObj.SetAsFirstSibling();

        lineObj.anchoredPosition = from;
        var dir = to - from;
        lineObj.sizeDelta = new Vector2(lineObj.sizeDelta.x, dir.magnitude);

        var angleZ = BratavexUtility.GetAngleFromVector(dir);
        lineObj.eulerAngles = new Vector3(0, 0, angleZ);

        return lineObj;
    }

    /// <summary>
    /// Destroys the cursor and removes its entry; an unknown id does nothing.
    /// </summary>
    public void RemovePlayerCursor(uint netId)
    {
        if (playerMouseCursors.TryGetValue(netId, out var cursor))
        {
            Destroy(cursor.gameObject);
            playerMouseCursors.Remove(netId);
        }
    }

    /// <summary>
    /// Returns null when no cursor is registered for the id.
    /// </summary>
    public MultiplayerMouseCursor GetPlayerCursor(uint netId)
    {
        if (playerMouseCursors.TryGetValue(netId, out var cursor))
        {
            return cursor;
        }

        return null;
    }

    #endregion
    
}
