/*
 * Stores a MiniScript spawn condition and saves or loads it as XML.
 */
using UnityEngine;
using Miniscript;
using System.Xml.Linq;

[DisallowMultipleComponent]
public class PropSpawnCondition : MonoBehaviour, IXml
{
    [Header("Spawn Condition By MiniScript")]
    [Tooltip("Set 'mustSpawn' to the result of the script")]
    [MiniscriptString]
    public string propSpawnConditionMiniscript = "";

    public XElement Export()
    {
        // A blank script exports null rather than an empty element.
        if (string.IsNullOrWhiteSpace(propSpawnConditionMiniscript)) return null;
        
        return new XElement("propSpawnConditionMiniscript", propSpawnConditionMiniscript);
    }

    public void Import(XElement element)
    {
        // A null element or a missing child resets the script to empty.
        propSpawnConditionMiniscript = element?.Element("propSpawnConditionMiniscript")?.Value ?? "";
    }
}
