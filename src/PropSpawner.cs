/*
 * Spawns two independent groups of props at offsets from this object each time a lever calls
 * SetPowerByLever. A group gets a new set only if it is empty or every live prop has a
 * BreakableProp that is broken. The old props are then removed, and one prop per spawn point is
 * instantiated under this object's parent, with an optional effect. Group one is destroyed and
 * spawned through NetworkServer, while group two uses plain Destroy and Instantiate only.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PropSpawner : MonoBehaviour, IPower
{
    [Header("Prop 1")]
    public UnityEngine.GameObject spawnFxPrefab;
    public UnityEngine.GameObject propPrefab;
    public Vector3[] spawnPoints = new Vector3[0];
    public List<GameObject> spawnedProps = new List<GameObject>();

    [Header("Prop 2")]
    public UnityEngine.GameObject spawnFxPrefab2;
    public UnityEngine.GameObject propPrefab2;
    public Vector3[] spawnPoints2 = new Vector3[0];
    public List<GameObject> spawnedProps2 = new List<GameObject>();

    /// <summary>
    /// Red spheres mark group one's points and green spheres group two's, both relative to this
    /// object.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        foreach (var point in spawnPoints)
        {
            Gizmos.DrawWireSphere(this.transform.position + point, 0.33f);
        }
        
        Gizmos.color = Color.green;
        foreach (var point in spawnPoints2)
        {
            Gizmos.DrawWireSphere(this.transform.position + point, 0.33f);
        }
    }

    /// <summary>
    /// The value is ignored, so switching the lever either way tries a spawn.
    /// </summary>
    public void SetPowerByLever(bool value)
    {
        Spawn();
    }

    /// <summary>
    /// Mirror's Server attribute makes a call outside an active server return without spawning.
    /// </summary>
    [Server]
    private void Spawn()
    {
        bool spawnProp1;

        // An empty list means nothing is tracked yet, so group one spawns at once.
        if (spawnedProps.Count == 0)
        {
            spawnProp1 = true;
        }
        else
        {
            bool allBroken = true;
            foreach (var prop in spawnedProps)
            {
                // Destroyed props are skipped, so a group whose props are all gone counts as all
                // broken.
                if (prop)
                {
                    var breakableProp = prop.GetComponent<BreakableProp>();
                    if (breakableProp)
                    {
                        // An unbroken prop blocks the respawn while the loop continues; a live
                        // prop without BreakableProp blocks it and ends the loop. E.g. one broken
                        // and one destroyed prop allows a respawn.
                        if (!breakableProp.IsBroken)
                        {
                            allBroken = false;
                        }
                    }
                    else
                    {
                        allBroken = false;
                        break;
                    }
                }
            }
            spawnProp1 = allBroken;
        }

        if (spawnProp1)
        {
            foreach (var prop in spawnedProps)
            {
                if (prop)
                {
                    NetworkServer.Destroy(prop);
                }
            }
            spawnedProps.Clear();

            foreach (var point in spawnPoints)
            {
                // Parented to this object's parent rather than to this object.
                var prop = Instantiate(propPrefab, this.transform.position + point, Quaternion.identity, this.transform.parent);

                spawnedProps.Add(prop);

                if (spawnFxPrefab)
                {
                    SpriteFx.Pool.Spawn(spawnFxPrefab, this.transform.position + point, null);
                }
                // Network-spawned after the effect, so clients receive each prop.
                NetworkServer.Spawn(prop);
            }
        }

        bool spawnProp2;

        if (spawnedProps2.Count == 0)
        {
            spawnProp2 = true;
        }
        else
        {
            bool allBroken2 = true;
            foreach (var prop in spawnedProps2)
            {
                if (prop)
                {
                    var breakableProp = prop.GetComponent<BreakableProp>();
                    if (breakableProp)
                    {
                        if (!breakableProp.IsBroken)
                        {
                            allBroken2 = false;
                        }
                    }
                    else
                    {
                        allBroken2 = false;
                        break;
                    }
                }
            }
            spawnProp2 = allBroken2;
        }

        // Same rule as group one; these props are neither network-spawned nor network-destroyed,
        // so they exist only where this code runs.
        if (spawnProp2)
        {
            foreach (var prop in spawnedProps2)
            {
                if (prop)
                {
                    Destroy(prop);
                }
            }
            spawnedProps2.Clear();

            foreach (var point in spawnPoints2)
            {
                var prop = Instantiate(propPrefab2, this.transform.position + point, Quaternion.identity, this.transform.parent);

                spawnedProps2.Add(prop);

                if (spawnFxPrefab2)
                {
                    SpriteFx.Pool.Spawn(spawnFxPrefab2, this.transform.position + point, null);
                }
            }
        }
    }
}
