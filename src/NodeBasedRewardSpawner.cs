using System;
using UnityEngine;

/// <summary>
/// Places the reward of a hand-made floor according to the event the floor's world map node shows
/// (money, an anvil, a merchant…): the floor calls SpawnReward once while generating, on every
/// peer with the same seeded random, so every peer places the same prop.
/// </summary>
public class NodeBasedRewardSpawner : MonoBehaviour
{
    [Serializable]
    public class RewardEntry
    {
        public EFloorMainEventType eventType;
        /// <summary>
        /// Prop ids (PropDatabase) one of which is placed for this event.
        /// </summary>
        public string[] propIds = new string[0];
    }

    public RewardEntry[] rewards = new RewardEntry[0];
    /// <summary>
    /// Offset of the placed prop from this object.
    /// </summary>
    public Vector3 offset = Vector3.zero;

    public void SpawnReward(FloorGenerator floor, System.Random rand)
    {
        foreach (var entry in rewards)
        {
            if (entry == null || entry.eventType != floor.floorMainEventType || entry.propIds.Length == 0)
            {
                continue;
            }

            // Both draws are made on every peer, whatever the prop, so the streams stay in step.
            var propId = entry.propIds[rand.Next(0, entry.propIds.Length)];
            int randomID = rand.Next();

            var prop = PropDatabase.FindPropById(propId);
            if (!prop)
            {
                Debug.LogError($"NodeBasedRewardSpawner : no prop '{propId}' for {entry.eventType}");
                continue;
            }
            floor.CreateProp(randomID, prop, transform.position + offset, Vector3.one);
        }
    }
}
