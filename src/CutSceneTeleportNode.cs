/*
 * Runs as one cut-scene graph node that moves the observer to a floor looked up by name and spawn
 * point ID, passing the history, save and keep-previous-floor flags on to MoveFloor. It can also
 * stop a snare on the observer. The node does not finish until DungeonManager's position table
 * records the observer's network ID on the target floor, so the graph only continues after the
 * move has registered.
 */
using System.Collections;
using System.Collections.Generic;
using XNode;
using UnityEngine;

[CreateNodeMenu("컷씬 플레이어/컷씬 플레이어 텔레포트", 1000)]
public class CutSceneTeleportNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = TypeConstraint.Strict)] public CutSceneEmpty from;
    [Output(ShowBackingValue.Never, ConnectionType.Override)] public CutSceneEmpty to;

    public string floorName;

    public string spawnPointID = "HAHA";
    public bool keepPrevFloor;
    public bool recordHistory = true;
    public bool allowSave = true;
    public bool stopSnare = false;

    public override IEnumerator DoMicroEvent()
    {
        FloorData to = DungeonManager.Instance.FindFloorByName(floorName);
        DungeonManager.Instance.MoveFloor(GameCamera.Instance.Observer, to.guid, spawnPointID, recordHistory: recordHistory, allowSave: allowSave, keepPrevFloor: keepPrevFloor);

        if(stopSnare)
        {
            GameCamera.Instance.Observer.StopSnare();
        }

        // Polls once per frame; a missing entry or an entry for a different floor GUID both keep
        // the node waiting.
        while (true)
        {
            string floorGUID;
            if (DungeonManager.Instance.eachPlayersPosition.TryGetValue(GameCamera.Instance.Observer.netIdentity.netId, out floorGUID) &&
                floorGUID == to.guid)
            {
                break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// An unwired "to" output gives null, which ends the graph walk.
    /// </summary>
    public override CutSceneNode MoveNext()
    {
        var connection = GetOutputPort("to").Connection;
        return connection != null ? connection.node as CutSceneNode : null;
    }
}
