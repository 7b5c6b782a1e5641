/// <summary>
/// Values of PlayerLocalDataStorage.mainQuestProgress (see CalculateMainQuestProgress): 0 before the prologue is
/// cleared, 1 to 10 through the chapters, and 11 once the main quest goes on through its quest nodes.
/// </summary>
public enum EMainQuestProgress
{
    DOING_MAIN_QUEST = 11,
}
