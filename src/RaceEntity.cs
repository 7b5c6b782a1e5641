using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One chapter of the game ("race" of stages): the lobby stage players start in, the main and side
/// stages, and where a new run begins.
/// </summary>
[CreateAssetMenu(fileName = "RaceEntity", menuName = "Bratavex/RaceEntity")]
public class RaceEntity : DungeonEntity
{
    [Header("Chapter")]
    public int id;
    // Chapter number shown to players and used by chapter-gated content (ChapterNum).
    public int actualChapterNum;

    [Header("Stages")]
    public StageEntity lobbyStage;
    public List<StageEntity> stages = new List<StageEntity>();
    public List<StageEntity> sideStages = new List<StageEntity>();

    [Header("Start")]
    public string startingFloorName = "";
    public string startingSpawnPoint = "FLOORSTARTING";
    // The home floor when arriving from the multiplayer zone; empty means startingFloorName.
    public string startingFloorNameFromMultiZone = "";

    [Header("Rules")]
    public bool enhancedDisturbance;
    public bool blockDestinyQuest;
    public bool restorePlayerLastInfo;
    public bool isMultiplayerBlocked;
    public LocalizedString multiplayerBlockedMessage = new LocalizedString("");

    [Header("Scripts")]
    [MiniscriptString]
    public string onLoadCompletedMiniscript = "";

    public string GetStartingFloorName()
    {
        return startingFloorName;
    }

    public string GetStartingSpawnPoint()
    {
        return startingSpawnPoint;
    }

    public string GetStartingFloorNameFromMultiZone()
    {
        return string.IsNullOrEmpty(startingFloorNameFromMultiZone) ? startingFloorName : startingFloorNameFromMultiZone;
    }
}
