
/*
 * Holds a miniscript source, saves and loads it as XML, and runs it as a coroutine when the object
 * starts.
 */
using System.Xml.Linq;

using TMPro;


using UnityEngine;

public class MiniscriptBehaviour : MonoBehaviour, IXml
{
    [MiniscriptString] public string miniscript = "";

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, 0.5f);
    }

    public XElement Export()
    {
        XElement xElement = new XElement("miniscriptBehaviour",
            new XElement("miniscript", miniscript));
        return xElement;
    }

    public void Import(XElement element)
    {
        // Expects the node that wraps an exported miniscriptBehaviour element; if either level is
        // missing, the current script is left unchanged.
        XElement xElement = element.Element("miniscriptBehaviour");
        if (xElement != null)
        {
            XElement xElement2 = xElement.Element("miniscript");
            if (xElement2 != null)
            {
                miniscript = xElement2.Value;
            }
        }
    }

    private void Start()
    {
        // Empty or whitespace-only scripts start no coroutine.
        if (string.IsNullOrWhiteSpace(miniscript))
            return;

        StartCoroutine(MiniscriptUtility.RunScriptCoroutine(miniscript));
    }

}
