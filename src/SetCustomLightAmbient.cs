/*
 * Trigger area that reacts when the camera's observer object enters, and that saves and loads its
 * light settings and box collider shape as XML. Export writes a setCustomLightAmbient element,
 * while Import expects that element as a child of the one it receives.
 */
using System.Xml.Linq;
using UnityEngine;

public class SetCustomLightAmbient : MonoBehaviour, IXml
{
    public bool customLight = true;
    public Color customLightColor = Color.white;
    void OnTriggerEnter2D(Collider2D collision)
    {
        // Only the object the game camera currently observes triggers the light change; other
        // colliders are ignored.
        if (GameCamera.Instance.Observer && GameCamera.Instance.Observer.gameObject == collision.gameObject)
        {
            SetLight(customLight);
        }
    }

    void SetLight(bool value)
    {
    }

    public XElement Export()
    {
        XElement root = new XElement("setCustomLightAmbient");

        var customLight = new XElement("customLight");
        // bool.ToString writes True or False, which bool.Parse in Import reads back.
        customLight.Value = this.customLight.ToString();
        root.Add(customLight);

        var customLightColor = new XElement("customLightColor");
        customLightColor.Value = BratavexUtility.ColorToString(this.customLightColor);
        root.Add(customLightColor);

        // Needs a BoxCollider2D on the same object, since both Export and Import read or write its
        // size and offset.
        BoxCollider2D c = this.GetComponent<BoxCollider2D>();
        XElement colliderInfo = new XElement("collider");
        colliderInfo.Add(new XElement("size", BratavexUtility.Vector2ToString(c.size) ?? ""));
        colliderInfo.Add(new XElement("offset", BratavexUtility.Vector2ToString(c.offset) ?? ""));
        root.Add(colliderInfo);

        return root;
    }

    public void Import(XElement element)
    {
        // A missing element makes a later Value access throw, and fields assigned before that
        // point stay changed.
        XElement root = element.Element("setCustomLightAmbient");

        XElement customLightElem = root.Element("customLight");
        customLight = bool.Parse(customLightElem.Value);

        XElement customLightColorElem = root.Element("customLightColor");
        customLightColor = BratavexUtility.ParseToColor(customLightColorElem.Value);

        BoxCollider2D c = this.GetComponent<BoxCollider2D>();
        var clInfo = root.Element("collider");
        Vector2 size = BratavexUtility.ParseToVector2(clInfo.Element("size").Value);
        Vector2 offset = BratavexUtility.ParseToVector2(clInfo.Element("offset").Value);

        c.size = size;
        c.offset = offset;
    }
}
