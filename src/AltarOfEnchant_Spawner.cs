/*
 * Spawns one networked altar when the server starts. It picks the prefab by weighted chance from a
 * generator seeded with RandomID, so the same ID always gives the same pick. The altar's IRandomID
 * components get that ID before the spawn call, and the altar is destroyed when the server stops.
 * SetRandomID must run before OnStartServer for the seed to matter.
 */
using System;
using Mirror;
using UnityEngine;

public class AltarOfEnchant_Spawner : NetworkBehaviour, IRandomID
{
    [Serializable]
    public class AltarSpawnInfo
    {
        public AltarOfEnchant prefab;
        public float spawnChance;
    }

    public AltarSpawnInfo[] altarTypes;
    public SpriteRenderer dummyRenderer;

    private GameObject spawned;

    public int RandomID { get; private set; }

    void Awake()
    {
        dummyRenderer.enabled = false;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Spawn();
    }

    void Spawn()
    {
        // The null check stops a repeated call from spawning a second altar.
        if (spawned == null)
        {
            var random = new System.Random(RandomID);
            var value = random.NextDouble();
            AltarOfEnchant toSpawn = null;
            float acc = 0f;

            // Chances add up in array order: with 0.5 and 0.3, a roll of 0.6 passes 0.5, falls
            // under 0.8 and picks the second entry.
            foreach (var info in altarTypes)
            {
                acc += info.spawnChance;
                if (value < acc)
                {
                    toSpawn = info.prefab;
                    break;
                }
            }

            // A roll at or above the summed chances picks nothing in the loop, so the first entry
            // is used.
            if (toSpawn == null && altarTypes.Length > 0)
            {
                toSpawn = altarTypes[0].prefab; // fallback to first if nothing selected
            }

            var altar = Instantiate(
                toSpawn,
                transform.position,
                Quaternion.identity
            );

            // This collects IRandomID components on the altar's own object only.
            var children = altar.GetComponents<IRandomID>();
            foreach (var child in children)
            {
                child.SetRandomID(RandomID);
            }
            NetworkServer.Spawn(altar.gameObject);
            spawned = altar.gameObject;
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (spawned)
        {
            NetworkServer.Destroy(spawned);
            spawned = null;
        }
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
