/*
 * On the server, picks one of four reward props with a System.Random seeded from RandomID, then
 * instantiates and network-spawns it at the spawner's position. The same generator then seeds each
 * IRandomID component on the reward, so a given RandomID reproduces both the reward and its
 * children's ids.
 */
using System;
using Mirror;
using UnityEngine;

public class DoorChoiceRoomRewardSpawner : NetworkBehaviour, IRandomID
{
    public int RandomID { get; private set; }
    private void OnDrawGizmos()
    {
        // The wire box marks the reward area in the editor.
        Gizmos.DrawWireCube(transform.position, new Vector3(4, 3));
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // SetRandomID has to be called before the server starts this object, because the seed is
        // read only here; unset, it is 0.
        var rand = new System.Random(RandomID);
        // Next(0, 4) yields 0 to 3; 0 falls to the default EXP chest, and a failed database lookup
        // spawns nothing.
        var choice = rand.Next(0, 4);
        switch (choice)
        {
            case 1:
                var altarDualEntry = PropDatabase.FindPropById("AltarOfEnchant_Dual");
                if (altarDualEntry)
                {
                    SpawnProp(altarDualEntry.propPrefab, transform.position, rand);
                }
                break;
            case 2:
                var sephiritSpawnerEntry = PropDatabase.FindPropById("SephiriteSpawner-StoneTablet");
                if (sephiritSpawnerEntry)
                {
                    SpawnProp(sephiritSpawnerEntry.propPrefab, transform.position, rand);
                }
                break;
            case 3:
                var maxHPDispenser = PropDatabase.FindPropById("MaxHPDispenser");
                if (maxHPDispenser  )
                {
                    SpawnProp(maxHPDispenser.propPrefab, transform.position, rand);
                }
                break;
            default:
                var expChest = PropDatabase.FindPropById("EXPChest");
                if (expChest)
                {
                    SpawnProp(expChest.propPrefab, transform.position, rand);
                }
                break;
        }
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
    
    /// <summary>
    /// IDs are handed out from the caller's generator before NetworkServer.Spawn, in the order
    /// GetComponents returns the components.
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
}
