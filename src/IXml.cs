/*
 * Exports itself to an XML element and imports itself from one, using LINQ to XML.
 */
using System.Xml.Linq;

public interface IXml
{
    XElement Export();
    void Import(XElement element);
}
