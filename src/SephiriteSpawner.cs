/*
 * Places per-player reward chests on the server. When the server starts, each spawner gives every
 * connected player their own chest, seeded from the spawner's RandomID plus the player's RandomID
 * and owned by that player's connection. A static list of active spawners lets
 * SpawnPendingForConnection serve players who join later. Each spawner gives at most one chest to
 * each player RandomID. A tablet spawner in chapter 4 or later spawns a single altar instead of
 * chests.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class SephiriteSpawner : NetworkAreaProp, IRandomID
{
    public const string SephiriteTabletPrefabName = "Sephirite_Tablet";

    /// <summary>
    /// Holds spawners between OnStartServer and OnStopServer so later connections can be served.
    /// </summary>
    private static readonly List<SephiriteSpawner> serverActiveSpawners = new List<SephiriteSpawner>();

    public string sephiritePrefabName = "Sephirite";
    bool spawnAltarOfTablet = false;
    public int RandomID { get; set; }

    /// <summary>
    /// Player RandomIDs that already have a chest from this spawner. HashSet.Add returns false for
    /// a repeat, which stops a second spawn.
    /// </summary>
    readonly HashSet<int> servedPlayerRandomIDs = new HashSet<int>();

    void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(transform.position, 1f);
        Gizmos.DrawWireCube(transform.position, new Vector2(8.5f, 2));
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        serverActiveSpawners.Add(this);

        spawnAltarOfTablet = false;

        // The altar is used only when ChapterNum is at least 4 and the prefab name is the tablet
        // one. In that case TrySpawnForConnection returns at once for every player.
        if (DungeonManager.Instance) 
        {
            //tablet sephirite spawner can only spawn by 4 chapter or upper
            if (DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("ChapterNum") >= 4 && sephiritePrefabName == SephiriteTabletPrefabName)
            {
                spawnAltarOfTablet = true;
            }
        }

        if (spawnAltarOfTablet)
        {
            PropEntity propEntity = PropDatabase.FindPropById("AltarOfTablet");
            if (propEntity)
            {
                GameObject alter = Instantiate(propEntity.propPrefab, transform.position, Quaternion.identity);
                alter.GetComponent<AltarOfTablet>().SetRandomID(RandomID);
                NetworkServer.Spawn(alter);
            }
        }
        else
        {
            foreach (var kvp in NetworkServer.connections)
                TrySpawnForConnection(kvp.Value);
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        serverActiveSpawners.Remove(this);
    }

    [Server]
    public static void SpawnPendingForConnection(NetworkConnectionToClient conn)
    {
        if (conn == null) return;
        // Walks the list backward and skips entries that are null.
        for (int i = serverActiveSpawners.Count - 1; i >= 0; i--)
        {
            var spawner = serverActiveSpawners[i];
            if (spawner != null)
                spawner.TrySpawnForConnection(conn);
        }
    }

    [Server]
    void TrySpawnForConnection(NetworkConnectionToClient conn)
    {
        if (spawnAltarOfTablet) return;
        if (conn == null || conn.identity == null) return;

        GameObject go = conn.identity.gameObject;
        PlayerAvatar avatar = go.GetComponent<PlayerAvatar>();
        if (avatar == null) return;

        int playerRandomID = avatar.RandomID;
        if (!servedPlayerRandomIDs.Add(playerRandomID)) return;

        GameObject prefab = Resources.Load<GameObject>($"Sephirite/{sephiritePrefabName}");
        if (prefab)
        {
            GameObject sephirite = Instantiate(prefab, transform.position, Quaternion.identity);
            sephirite.GetComponent<Sephirite>().Initialize(RandomID + playerRandomID);
            // Spawning with the player's object as owner gives that client authority, which is
            // what Sephirite needs to show the chest and take interactions.
            NetworkServer.Spawn(sephirite, go);
        }
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
