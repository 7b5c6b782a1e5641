using UnityEngine;

/// <summary>
/// Data asset for one main story quest step; criteria and clearCriteria are strings for
/// MainQuestCriteriaEvaluator.
/// </summary>
[CreateAssetMenu(fileName = "New Main Quest Node", menuName = "Quest/Main Quest Node")]
public class MainQuestNodeEntity : ScriptableObject
{
    public string nodeID = "";
    public LocalizedString questTitle = new LocalizedString();
    public LocalizedString[] objectiveNames = new LocalizedString[0];

    [Header("Race Id")]
    public int targetRaceId = -1;

    [Header("Related Side Story Stages")]
    public string[] relatedSideStoryStages = new string[0];
    public Sprite sideStoryIcon;

    [Header("게임 진행상황")]
    public int questChapterNum = 4;

    /// <summary>
    /// Stream 0 is the main quest; other numbers separate extra quest layers.
    /// </summary>
    [Header("메인퀘는 0으로, 여러 레이어 구분 시 숫자 자유롭게")]
    public int streamNumber = 0;
    public int questOrder = 0;
    public int subChapterNum = 0;

    [Header("챕터 종료 퀘스트 여부")]
    public bool isEndOfChapter;

    /// <summary>
    /// 챕터 종료 퀘스트는 던전이 생성되지 않아도 완료 처리됨. 
    /// DungeonManager가 존재하는 길드로 이동되어 클리어하는 경우에 해당.
    /// DungeonManager가 없는 길드로 이동되어 클리어하는 경우는 메인퀘 완료가 가능하나, 챕터가 완료되지 않았으므로 다음 번 접속 시 이어받기하면 됨
    /// DungeonManager가 없는 길드로 이동되어 클리어하고, 자동으로 이어받기한 경우 "CheckAllMainQuestCriteria" 에서 처리 필요
    /// </summary>
    public bool endOfChapterInDungeonAllowed;

    [Header("Must Be Completed In Town")]
    public bool mustBeCompletedInTown;
    public bool blockMultiplayer;

    [Header("Go To Each Other Session On Clear")]
    public bool goToEachOtherSessionOnClear;
    public bool leaveLobbyOnClear;

    [Header("Quest From Q")]
    public bool isQuestFromQ;

    public Color endOfChapterTitleColor = new Color32(113, 188, 238, 255);
    public Color endOfChapterNameColor = new Color32(37, 191, 255, 255);
    public LocalizedString endOfChapterTitle = new LocalizedString("Chapter_?");
    /// <summary>
    /// Likely compared against DungeonManager.EAPhase, matching the EAPHASE keys in the criteria
    /// evaluator.
    /// </summary>
    public int eaPhase = 3;

    [Header("퀘스트 클리어시 언락되는 로어 데이터")]
    public LoreEntity[] clearLoreEntities = new LoreEntity[0];

    // 퀘스트 완료 조건식
    [Header("Criteria")]
    [TextArea] public string criteria = "";
    [TextArea] public string clearCriteria = "";

    public string clearAchievementID = "";

    public LocalizedString incompleteMessageInTown = new LocalizedString();
}
