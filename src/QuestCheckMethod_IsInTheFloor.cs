/*
 * Completes once the avatar has stayed on one of the allowed floors long enough for a two-second
 * Timer to fire. The avatar's floor is found by its network id in the dungeon's player-position
 * map and then matched by name against the generated floor data.
 */
using UnityEngine;
using System.Collections.Generic;

public class QuestCheckMethod_IsInTheFloor : QuestCheckMethod
{
    public List<string> allowedFloorNames = new List<string>();

    Timer floorTimer = new Timer(2f);

    protected override void OnUpdate()
    {
        base.OnUpdate();

        // The chain stops at the first failed check, so the timer only advances on frames where
        // the avatar is known to be on an allowed floor.
        if (DungeonManager.Instance != null
            && DungeonManager.Instance.eachPlayersPosition.TryGetValue(Controller.Avatar.netIdentity.netId, out var floorName)
            && DungeonManager.Instance.generatedFloors.TryGetValue(floorName, out var floorData)
            && allowedFloorNames.Contains(floorData.name)
            && floorTimer.Update(Time.deltaTime))
        {
            Archive();
        }
    }
}
