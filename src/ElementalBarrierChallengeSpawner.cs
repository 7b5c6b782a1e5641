/*
 * Server-side challenge that lays out four elemental barrier props in a row centered on the
 * spawner, each with a different element, then spawns one reward prop at an offset. Barrier
 * elements come from a System.Random seeded with RandomID and the reward from one seeded with
 * RandomID - 1, so a given id reproduces the whole layout. Length, direction and reward offset
 * round-trip through Import and Export as XML. OnDrawGizmos repeats the same centering math to
 * preview the layout in the editor.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Mirror;
using UnityEngine;

public class ElementalBarrierChallengeSpawner : NetworkBehaviour, IXml, IRandomID
{
    public BreakableProp_ElementalBarrier barrierPrefab;
    
    [Range(1, 10)]
    public int barrierLength = 1;
    public BreakableProp_ElementalBarrier.EDirection direction;

    public Vector2 rewardSpawnPosition = Vector2.zero;

    public int RandomID { get; set; }
    
    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        var connectionCount = PlayerSpawner.MultiplayerList.Count;

        var barrierCount = 1;
        // The count is fixed at four and must not exceed the entries in shuffle, because each
        // barrier removes the element it takes.
        barrierCount = 4;

        List<EDamageElementalType> shuffle = new List<EDamageElementalType>()
        {
            EDamageElementalType.Physical,
            EDamageElementalType.Fire,
            EDamageElementalType.Ice,
            EDamageElementalType.Lightning
        };

        var random = new System.Random(RandomID);
        
        for (int i = 0; i < barrierCount; i++)
        {
            var pos = transform.position;
            if (direction == BreakableProp_ElementalBarrier.EDirection.Vertical)
            {
                // Centers the row on the spawner: with four barriers the offset is 1.5, so i =
                // 0..3 lands at -1.5, -0.5, 0.5 and 1.5 units along y for Vertical, along x
                // otherwise.
                var centeralOffset = ((barrierCount - 1) * 0.5f);
                pos.y += (i - centeralOffset);
            }
            else
            {
                var centeralOffset = ((barrierCount - 1) * 0.5f);
                pos.x += (i - centeralOffset);
            }

            var barrier = Instantiate(barrierPrefab, pos, Quaternion.identity);
            // Barrier ids are RandomID + i, independent of the element draws.
            barrier.SetRandomID(RandomID + i);
            barrier.isRandomElementalType = false;
            // Drawing an index and removing it picks elements without replacement, so all four
            // barriers differ.
            var randIndex = random.Next(shuffle.Count);
            barrier.NetworkelementalType = shuffle[randIndex];
            shuffle.RemoveAt(randIndex);

            NetworkServer.Spawn(barrier.gameObject);
            // Length and direction are applied after the barrier has been network-spawned.
            barrier.SetCustomSettings(barrierLength, direction);
        }

        // A fresh generator means the reward choice does not depend on how many values the barrier
        // loop consumed; Next(0, 3) yields 0 to 2, with 0 taking the default EXP chest.
        random = new System.Random(RandomID - 1);
        var choice = random.Next(0, 3);
        switch (choice)
        {
            case 1:
                var altarEntry = PropDatabase.FindPropById("AltarOfEnchant");
                if (altarEntry)
                {
                    SpawnProp(altarEntry.propPrefab, transform.position + (Vector3)rewardSpawnPosition, random);
                }
                break;
            case 2:
                var moneyChestEntry = PropDatabase.FindPropById("MoneyChest");
                if (moneyChestEntry)
                {
                    SpawnProp(moneyChestEntry.propPrefab, transform.position + (Vector3)rewardSpawnPosition, random);
                }
                break;
            default:
                var expChest = PropDatabase.FindPropById("EXPChest");
                if (expChest)
                {
                    SpawnProp(expChest.propPrefab, transform.position + (Vector3)rewardSpawnPosition, random);
                }
                break;
        }
    }

    /// <summary>
    /// Each IRandomID component on the reward gets the next value from the reward generator before
    /// the network spawn.
    /// </summary>
    private void SpawnProp(GameObject prefab, Vector3 pos, System.Random rand)
    {
        var spawned = Instantiate(prefab, pos, Quaternion.identity);
        foreach (var component in spawned.GetComponents<IRandomID>())
        {
            component.SetRandomID(rand.Next());
        }

        NetworkServer.Spawn(spawned);
    }
    
    private void OnDrawGizmos()
    {
        if(barrierPrefab == null) return;

        // Matches the fixed count used in OnStartServer.
        var barrierCount = 4;
        Gizmos.color = Color.cyan;
        for (int i = 0; i < barrierCount; i++)
        {
            var pos = transform.position;
            if (direction == BreakableProp_ElementalBarrier.EDirection.Vertical)
            {
                var centeralOffset = ((barrierCount - 1) * 0.5f);
                pos.y += (i - centeralOffset);
            }
            else
            {
                var centeralOffset = ((barrierCount - 1) * 0.5f);
                pos.x += (i - centeralOffset);
            }

            // Barriers stacked along one axis are drawn extending barrierLength units along the
            // other axis.
            var size = direction == BreakableProp_ElementalBarrier.EDirection.Vertical
                ? new Vector3(barrierLength, 1, 1)
                : new Vector3(1, barrierLength, 1);
            Gizmos.DrawWireCube(pos, size);
        }
        
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position + (Vector3)rewardSpawnPosition, 0.5f);
    }

    /// <summary>
    /// Fields whose elements are absent keep their values; a whole missing barrierSpawner element
    /// changes nothing.
    /// </summary>
    public void Import(XElement element)
    {
        var prop = element.Element("barrierSpawner");
        if (prop == null) return;

        var lengthProp = prop.Element("length");
        if (lengthProp != null)
        {
            // int.Parse throws on a non-integer value; a parsed value is clamped, e.g. 15 becomes
            // 10 and 0 becomes 1.
            var length = int.Parse(lengthProp.Value);
            barrierLength = Mathf.Clamp(length, 1, 10);
        }

        var directionProp = prop.Element("direction");
        // A value that is not an EDirection name leaves the direction unchanged.
        if (directionProp != null && Enum.TryParse(directionProp.Value, out BreakableProp_ElementalBarrier.EDirection result))
        {
            direction = result;
        }

        var spawnPositionpProp = prop.Element("rewardSpawnPosition");
        if (spawnPositionpProp != null)
        {
            // Both x and y children are read here once rewardSpawnPosition is present.
            rewardSpawnPosition = new Vector2(
                spawnPositionpProp.Element("x").Value.ParseToFloat(),
                spawnPositionpProp.Element("y").Value.ParseToFloat()
            );
        }
    }

    /// <summary>
    /// Writes the same element layout Import reads, so exported data imports back to the same
    /// settings.
    /// </summary>
    public XElement Export()
    {
        var prop = new XElement("barrierSpawner");

        prop.Add(new XElement("length", barrierLength));
        prop.Add(new XElement("direction", direction.ToString()));
        var root = new XElement("rewardSpawnPosition");
        root.Add(new XElement("x", rewardSpawnPosition.x));
        root.Add(new XElement("y", rewardSpawnPosition.y));
        prop.Add(root);
        
        return prop;
    }
}
