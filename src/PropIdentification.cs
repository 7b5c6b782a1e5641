/*
 * Holds a string id for a prop and reads or writes it as XML. Import looks for a
 * propIdentification child of the element it is given. Export returns a propIdentification element
 * and leaves out the id child while id is still NotInitialized.
 */
using UnityEngine;
using System.Xml.Linq;
using System;

public class PropIdentification : MonoBehaviour, IXml
{
    public const string NotInitialized = "NOT-INITIALIZED";

    public string id = NotInitialized;

    public void Import(XElement element)
    {
        var propIdentificationElement = element.Element("propIdentification");
        if (propIdentificationElement != null)
        {
            var idElement = propIdentificationElement.Element("id");
            if (idElement != null)
                id = idElement.Value;
        }
    }
    
    public XElement Export()
    {
        var element = new XElement("propIdentification");
        if (!id.Equals(NotInitialized))
        {
            var idElement = new XElement("id")
            {
                Value = id
            };
            element.Add(idElement);
        }
        
        return element;
    }

    /// <summary>
    /// Returns a fresh GUID string without assigning it to id.
    /// </summary>
    public string GenerateRandomGuid()
    {
        return Guid.NewGuid().ToString();
    }
}
