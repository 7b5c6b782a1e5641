/*
 * Spawns one networked copy of a prefab at this object's position on the server, gated by an
 * optional chapter comparison and an optional Miniscript check that both must pass. Spawn runs
 * from OnStartServer when the object is active and from OnEnable whenever it is re-enabled on a
 * running server. The spawned reference keeps a second copy from being made while the first still
 * exists. The RandomID given to this spawner is handed to the spawned object's IRandomID
 * components, and the copy is destroyed when the server stops.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class BreakablePropSpawner : NetworkBehaviour, IRandomID
{
    [Header("Prefab")]
    public GameObject breakablePropPrefab;
    GameObject spawned;
    
    [Header("Chapter Condition")]
    public bool useChapterCondition;

    public enum ECondition
    {
        EqualOrGreaterThan,
        EqualOrLessThan,
        Equal,
    }

    public ECondition condition;
    public int targetChapter = 0;

    public int RandomID { get; private set; }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Inactive spawners wait for OnEnable; if both paths run, the spawned check in Spawn stops
        // a duplicate.
        if(gameObject.activeSelf)
        Spawn();
    }

    [ServerCallback]
    public void OnEnable()
    {
        if( NetworkServer.active == false ) return;

        Spawn();
    }

    [Header("Miniscript Condition")]
    [TextArea]
    [Message("Miniscript to check if the prop should be spawned. Set result variable to 'mustSpawn' as boolean. The default value of 'mustSpawn' is true.")] 
    public string miniscriptCondition = "";

    void Spawn()
    {
        bool isPassed = true;

        if(useChapterCondition)
        {
            // Starts false so an enabled chapter check must match one of the three cases; e.g.
            // EqualOrGreaterThan with targetChapter 3 and chapter 2 gives 2 >= 3, false, and
            // nothing spawns.
            isPassed = false;
            int chapter = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("ChapterNum");
            if(condition == ECondition.EqualOrGreaterThan)
            {
                isPassed = chapter >= targetChapter;
            }
            else if(condition == ECondition.EqualOrLessThan)
            {
                isPassed = chapter <= targetChapter;
            }
            else if(condition == ECondition.Equal)
            {
                isPassed = chapter == targetChapter;
            }
        }

        // The script can only veto: a chapter failure above is never overridden by a true
        // mustSpawn.
        if(string.IsNullOrEmpty(miniscriptCondition) == false)
        {
            var result = MiniscriptUtility.RunScript(miniscriptCondition);
            var valueMustSpawn = result.GetGlobalValue("mustSpawn");
            
            // A missing mustSpawn value blocks spawning just as false does.
            if(valueMustSpawn == null || valueMustSpawn.BoolValue() == false)
            isPassed = false;
        }

        if(isPassed == false) return;
        
        // Unity treats a destroyed object as null, so a copy destroyed elsewhere lets a later
        // Spawn create a new one.
        if(spawned == null) 
        {
            var spawnedObj = Instantiate(breakablePropPrefab, transform.position, Quaternion.identity);
            spawnedObj.SetActive(true);
            // The ID is passed on before NetworkServer.Spawn registers the object.
            foreach (var item in spawnedObj.GetComponents<IRandomID>())
                item.SetRandomID(RandomID);
            
            NetworkServer.Spawn(spawnedObj);
            spawned = spawnedObj;
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        if(spawned)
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
