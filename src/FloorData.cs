using System;
using UnityEngine;

/// <summary>
/// One floor of a generated run, as a stage lays it out and the server keeps it. The fields travel
/// over the network in this order (GeneratedNetworkCode _Write_FloorData / _Read_FloorData).
/// </summary>
[Serializable]
public class FloorData
{
    public string guid = "";
    /// <summary>
    /// The floor prefab's name; DungeonManager finds floors by it.
    /// </summary>
    public string name = "";
    public string stageName = "";

    [Header("World Map")]
    public int globalX;
    public int globalY;
    /// <summary>
    /// Step of the stage this floor sits on; -1 for floors off the node map.
    /// </summary>
    public int nodeProgress;
    /// <summary>
    /// NetworkIdentity asset id of the floor prefab the server instantiates.
    /// </summary>
    public uint prefabAssetId;
    public int difficulty;
    public int seed;
    public bool hasTraveler;
    public bool isHidden;
    public int generateMerchantType;

    [Header("Event & Threat")]
    public EFloorMainEventType mainEventType = EFloorMainEventType.Unknown;
    public EFloorThreatType threatType = EFloorThreatType.Unknown;
    /// <summary>
    /// Guids of the floors this one leads to on the world map.
    /// </summary>
    public string[] connectionToOtherFloors = new string[0];
    public float nodeAnchoredPositionX;
    public float nodeAnchoredPositionY;

    [Header("Extra")]
    public int hiddenRoomCount;
    public bool pocketDimension;
    /// <summary>
    /// Hard battle mode of the floor ("" when none).
    /// </summary>
    public string disturbance = "";
    public string bossHard = "";
    public string questBoardEventId = "";
    public bool cameraEffect_Sepia;
    public bool isAnvilFirstReward;
    public int randomRoomCount;
}
