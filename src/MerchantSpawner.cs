/*
 * Decides on the server, once its random ID is assigned, whether this merchant point spawns an
 * avatar or an empty mat. A positive RedMerchant value in the dungeon environment sets a synced
 * flag, whose hook builds the mat at the spawner's position; otherwise the avatar spawner is
 * triggered directly.
 */
using Mirror;


using UnityEngine;
using System.Runtime.InteropServices;

public class MerchantSpawner : NetworkBehaviour, IRandomID
{
    public int RandomID { get; private set; }

    public SocialAvatarSpawer spawner;

    [Header("Empty Mat")]
    public GameObject emptyMatPrefab;
    GameObject emptyMatObject;

    [SyncVar(hook = nameof(HookEmptyMatSpawned))] public bool emptyMatSpawned;

    /// <summary>
    /// Assign through this property rather than the field so Mirror marks the change for syncing
    /// and runs the hook.
    /// </summary>
    public bool NetworkemptyMatSpawned
    {
        get => emptyMatSpawned;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref emptyMatSpawned, 1uL, HookEmptyMatSpawned);
    }

    void HookEmptyMatSpawned(bool oldValue, bool newValue)
    {
        // Destroying first keeps at most one mat alive when the flag toggles.
        if (emptyMatObject)
        {
            Destroy(emptyMatObject);
            emptyMatObject = null;
            
        }

        if (newValue)
        {
            emptyMatObject = Instantiate(emptyMatPrefab);
            emptyMatObject.transform.SetParent(transform);
            emptyMatObject.transform.position = spawner.transform.position;
        }
    }
    public void SetRandomID(int id)
    {
        RandomID = id;

        if (isServer)
        {
            if(DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("RedMerchant", out int bossValue))
            {
                if(bossValue > 0)
                {
                    NetworkemptyMatSpawned = true;
                    return;
                }
            }
            
            spawner.ManualSpawn();
        }
        
    }
}
