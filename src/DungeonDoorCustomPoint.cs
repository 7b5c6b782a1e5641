/*
 * Marks a door position for one side, drawing its outline in the editor and saving the side as an
 * integer dir attribute in XML.
 */
using System;
using System.Xml.Linq;
using UnityEngine;

public class DungeonDoorCustomPoint : MonoBehaviour, IXml
{
    public EDoorDir doorDir;

    private void OnDrawGizmos()
    {
        switch (doorDir)
        {
            case EDoorDir.TOP:
                // Top and bottom doors are drawn 6 wide and 1 tall, left and right ones 1 wide and
                // 6 tall.
                Gizmos.DrawWireCube(transform.position, new Vector3(6, 1));
                break;
            case EDoorDir.BOTTOM:
                Gizmos.DrawWireCube(transform.position, new Vector3(6, 1));
                break;
            case EDoorDir.LEFT:
                Gizmos.DrawWireCube(transform.position, new Vector3(1, 6));
                break;
            case EDoorDir.RIGHT:
                Gizmos.DrawWireCube(transform.position, new Vector3(1, 6));
                break;
            default:
                break;
        }
    }

    private void Awake()
    {
    }

    public XElement Export()
    {
        XElement res = new XElement("dungeonDoorCustomPoint",
                           new XAttribute("dir", (int)doorDir));
        return res;
    }

    public void Import(XElement element)
    {
        var eltElt = element.Element("dungeonDoorCustomPoint");
        // Needs both the element and its dir attribute; the parsed integer is cast without
        // checking that it names a defined side.
        doorDir = (EDoorDir)int.Parse(eltElt.Attribute("dir").Value);
    }
}
