/*
 * Shows a localized message bubble above this sign while it is highlighted, and closes it when
 * interaction is disabled. Before display, the PLAYER_NAME keyword in the chosen message is
 * replaced with the dungeon host name. In non-Normal display types, a peer with an active network
 * server sees the second message and every other peer sees the first. Export and Import save and
 * load the display type and both message keys as XML.
 */
using System.Xml.Linq;
using UnityEngine;

public class Sign : Interactable, IXml
{
    public LocalizedString message = new LocalizedString("Message");

    public LocalizedString message2 = new LocalizedString("Message_Host");

    public Sprite signImage;

    public ESignDisplayType signType = ESignDisplayType.Normal;

    public override void Interactive(GameObject actor)
    {
        base.Interactive(actor);
    }

    public override void InteractionHighlighted()
    {
        base.InteractionHighlighted();
        // The keyword substitution is rebuilt on each highlight, so it picks up the current host
        // name.
        var overrides = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("PLAYER_NAME",DungeonManager.Instance.hostName)
        };
        if (signType == ESignDisplayType.Normal)
        {
            // The bubble is anchored to this transform at the actor's Y position plus its height
            // plus 0.25 units.
            UIManager.Instance.GetElement<UI_SignMessage>().Open(
                transform, Loc.Convert(message.ToString(), overrides), signImage, TopdownActor.YPos + TopdownActor.size.y + 0.25f);
        }
        else
        {
            // NetworkServer.active is true only where a server runs (the host), so other clients
            // fall through to the first message.
            if (Mirror.NetworkServer.active)
            {
                UIManager.Instance.GetElement<UI_SignMessage>().Open(
                    transform, Loc.Convert(message2.ToString(), overrides), signImage, TopdownActor.YPos + TopdownActor.size.y + 0.25f);
            }
            else
            {
                UIManager.Instance.GetElement<UI_SignMessage>().Open(
                    transform, Loc.Convert(message.ToString(), overrides), signImage, TopdownActor.YPos + TopdownActor.size.y + 0.25f);
            }
        }
    }

    public override void InteractionDisabled()
    {
        base.InteractionDisabled();
        UIManager.Instance.GetElement<UI_SignMessage>().Close();
    }

    /// <summary>
    /// Only the localization keys and the enum's integer value are written, not the resolved text.
    /// </summary>
    public XElement Export()
    {
        XElement result = new XElement("sign");
        result.Add(new XElement("type", (int)signType));
        result.Add(new XElement("message", message.key));
        result.Add(new XElement("message2", message2.key));
        return result;
    }

    public void Import(XElement element)
    {
        // Import looks for a "sign" child of the element it is given, so it must receive the
        // parent that holds what Export returns; without that child, nothing changes.
        var sign = element.Element("sign");
        if (sign != null)
        {
            // Fields are reset before reading, so an absent or unparsable type becomes Normal and
            // an absent message gets an empty key instead of keeping its old value.
            this.signType = ESignDisplayType.Normal;
            var signType = sign.Element("type");
            if (signType != null && int.TryParse(signType.Value, out var typeIndex))
            {
                this.signType = (ESignDisplayType)typeIndex;
            }

            this.message.key = "";
            var message = sign.Element("message");
            if (message != null)
            {
                this.message.key = message.Value;
            }

            this.message2.key = "";
            var message2 = sign.Element("message2");
            if (message2 != null)
            {
                this.message2.key = message2.Value;
            }
        }
    }
}
