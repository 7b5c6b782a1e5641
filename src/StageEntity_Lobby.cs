/*
 * Builds a lobby stage without a choice map: a start floor at step 0 with difficulty 0, followed
 * by one hidden floor for each configured lobby entry, with all floor seeds drawn in order from
 * one Random. GetAllPrefabsInner adds those entries' prefabs to the base class's list.
 */
using UnityEngine;
using Mirror;
using System;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "New Lobby Stage", menuName = "Dungeon/Stage-Lobby")]
public class StageEntity_Lobby : StageEntity
{
    [Serializable]
    public class LobbyFloorData
    {
        public FloorGenerator prefab;
        public bool cameraEffect_Sepia;
    }

    public LobbyFloorData[] lobbyFloorDatas = new LobbyFloorData[0];

    /// <summary>
    /// Only seed and stageOrder shape the result. Floor seeds follow the order of the entries, so
    /// reordering lobbyFloorDatas changes which seed each floor gets.
    /// </summary>
    public override FloorData[] GenerateStage(DungeonManager dungeon, int seed, int stageOrder, bool createMiracle, bool createAnvil, bool enhancedDisturbance, string bossGenerateParameter, int hardModeAllBoss)
    {
        int globalX = 0;
        System.Random seedRandom = new System.Random(seed);

        FloorData firstData = new FloorData()
        {
            guid = Guid.NewGuid().ToString(),
            name = firstFloor.name,
            stageName = name,
            seed = seedRandom.Next(),
            globalY = stageOrder,
            globalX = globalX++,
            nodeProgress = 0,
            prefabAssetId = firstFloor.GetComponent<NetworkIdentity>().assetId,
            hasTraveler = false,
            difficulty = 0,
            mainEventType = firstFloor.floorMainEventType,
            threatType = firstFloor.floorThreatType,
            disturbance = ""
        };
        List<FloorData> returnValue_floorData = new List<FloorData>();
        returnValue_floorData.Add(firstData);



        foreach (var data in lobbyFloorDatas)
        {

            // Like essential floors elsewhere, these are hidden, sit at nodeProgress -1 and X
            // -1280, and get no connections.
            FloorData newData = new FloorData() 
            {
                guid = Guid.NewGuid().ToString(),
                name = data.prefab.name,
                stageName = name,
                seed = seedRandom.Next(),
                prefabAssetId = data.prefab.GetComponent<NetworkIdentity>().assetId,
                hasTraveler = false,
                isHidden = true,
                globalY = stageOrder,
                globalX = globalX++,
                nodeProgress = -1,
                nodeAnchoredPositionX = -1280f,
                nodeAnchoredPositionY = 0,
                disturbance = "",
                cameraEffect_Sepia = data.cameraEffect_Sepia
            };

            returnValue_floorData.Add(newData);
        }
        return returnValue_floorData.ToArray();
    }

    protected override void GetAllPrefabsInner(HashSet<GameObject> list)
    {
        base.GetAllPrefabsInner(list);
        // Entries without a prefab are skipped.
        foreach (LobbyFloorData data in lobbyFloorDatas)
        {
            if (data.prefab)
                list.Add(data.prefab.gameObject);
        }
    }
}
