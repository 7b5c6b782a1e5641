/*
 * When the server starts this object, it instantiates one copy of a database prop for each
 * connection with a player avatar. Each copy is tagged with that player's RandomID and spawned
 * with that connection as owner. An optional MiniScript can cancel the whole spawn by setting
 * mustSpawn to false. Spawned props are tracked so they can be destroyed when the server stops,
 * and the three settings round-trip through XML.
 */
using System.Collections.Generic;
using Miniscript;
using Mirror;
using UnityEngine;
using System.Xml.Linq;

public class PropSpawnerEachPlayer : NetworkBehaviour, IXml
{
    public string propID = "";
    public bool destroyAllSpawnedPropsOnDestroy = true;
    /// <summary>
    /// Filled only in OnStartServer and not synced, so clients never hold entries.
    /// </summary>
    private List<GameObject> spawnedProps = new List<GameObject>();

    [Header("Miniscript Condition")]
    [TextArea]
    [Message("Miniscript to check if the prop should be spawned for each player (evaluated on server). Set result variable to 'mustSpawn' as boolean. The default value of 'mustSpawn' is true.")]
    public string miniscriptCondition = "";

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(this.transform.position, 0.5f);
    }

    /// <summary>
    /// Writes all three children, even when they are empty.
    /// </summary>
    public XElement Export()
    {
        XElement element = new XElement("propSpawnerEachPlayer");

        element.Add(new XElement("propID", propID));
        element.Add(new XElement("destroyAllSpawnedPropsOnDestroy", destroyAllSpawnedPropsOnDestroy));
        element.Add(new XElement("miniscriptCondition", miniscriptCondition));

        return element;
    }

    public void Import(XElement element)
    {
        // Reads a propSpawnerEachPlayer child of the given element; each missing child keeps its
        // current value.
        var spawnerElement = element.Element("propSpawnerEachPlayer");
        if (spawnerElement != null)
        {
            var propIDElement = spawnerElement.Element("propID");
            if (propIDElement != null)
                propID = propIDElement.Value;

            var destroyElement = spawnerElement.Element("destroyAllSpawnedPropsOnDestroy");
            if (destroyElement != null)
                destroyAllSpawnedPropsOnDestroy = bool.Parse(destroyElement.Value);

            var miniscriptElement = spawnerElement.Element("miniscriptCondition");
            if (miniscriptElement != null)
                miniscriptCondition = miniscriptElement.Value;
        }
    }

    public override void OnStartServer()
    {
        if (string.IsNullOrWhiteSpace(propID))
        {
            Debug.LogError("PropSpawnerEachPlayer " + name + " propID is empty");
            return;
        }

        var prefab = PropDatabase.FindPropById(propID);
        if (prefab == null)
        {
            Debug.LogError("PropSpawnerEachPlayer " + name + " propID " + propID + " not found");
            return;
        }

        // Uses IsNullOrEmpty, so a whitespace-only script still runs.
        if (!string.IsNullOrEmpty(miniscriptCondition))
        {
            var interpreter = MiniscriptUtility.RunScript(miniscriptCondition);
            var mustSpawnVar = interpreter.GetGlobalValue("mustSpawn");
            // Spawning stops only when mustSpawn exists and is false; a script that never sets it
            // lets the props spawn.
            if (mustSpawnVar != null && !mustSpawnVar.BoolValue()) return;
        }

        foreach (var conn in NetworkServer.connections)
        {
            // Connections without an identity, or whose identity lacks PlayerAvatar, get no prop.
            if (conn.Value != null && conn.Value.identity != null)
            {
                PlayerAvatar targetPlayer = conn.Value.identity.GetComponent<PlayerAvatar>();
                if (targetPlayer != null)
                {
					var prop = Instantiate(prefab.propPrefab, this.transform.position, Quaternion.identity);
					// The prefab must carry an IRandomID component, which gets the player's
					// RandomID before NetworkServer.Spawn.
					prop.GetComponent<IRandomID>().SetRandomID(targetPlayer.RandomID);
                    // Passing the connection makes that player the prop's owner.
                    NetworkServer.Spawn(prop, conn.Value);
                    spawnedProps.Add(prop);
                }
            }
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        // With the flag off, the props outlive this spawner when the server stops.
        if (destroyAllSpawnedPropsOnDestroy)
        {
            foreach (var prop in spawnedProps)
            {
                if (prop)
                {
                    NetworkServer.Destroy(prop);
                }
            }
            spawnedProps.Clear();
        }
    }
}
