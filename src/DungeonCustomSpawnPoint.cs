/*
 * Marks a dungeon spawn point with an id and an offset from the object's position, and writes both
 * to or reads them from a customSpawnPoint XML element.
 */
using System;
using System.Xml.Linq;
using UnityEngine;

public class DungeonCustomSpawnPoint : AreaSpawnPointProp, IXml
{
    public string spawnPointId = "STARTINGPOINT";
    public Vector2 customSpawnOffset = new Vector2(0, 0);

    /// <summary>
    /// With the object at (10, 5, 0) and offset (0, 1.5), the spawn point is (10, 6.5, 0); z always
    /// comes from the object.
    /// </summary>
    public override Vector3 SpawnPoint => transform.position + new Vector3(customSpawnOffset.x, customSpawnOffset.y, 0f);

    public override string SpawnPointId => spawnPointId;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(SpawnPoint, .2f);
    }

    public XElement Export()
    {
        XElement element = new XElement("customSpawnPoint");
        element.Add(new XElement("spawnPointId", spawnPointId.Trim()));
        element.Add(new XElement("spawnOffset", BratavexUtility.Vector2ToString(customSpawnOffset)));
        return element;
    }

    public void Import(XElement element)
    {
        // Without a customSpawnPoint element both fields keep their values; when it exists, its
        // spawnPointId child is required.
        var spawnPointElt = element.Element("customSpawnPoint");
        if (spawnPointElt != null)
        {
            spawnPointId = spawnPointElt.Element("spawnPointId").Value.Trim();
        }
        var spawnOffsetElt = spawnPointElt?.Element("spawnOffset");
        if (spawnOffsetElt != null)
        {
            customSpawnOffset = BratavexUtility.ParseToVector2(spawnOffsetElt.Value);
        }
    }
}
