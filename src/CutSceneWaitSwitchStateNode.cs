/*
 * Holds the cut scene until a named switch equals targetValue, polling every checkInterval
 * seconds. The switch is read from the destiny switches or the regular ones in SwitchManager,
 * depending on isDestinySwitch.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 Wait Switch State", 1000)]
public class CutSceneWaitSwitchStateNode : CutSceneNode
{
    public string switchName = "";
    public bool targetValue = true;
    public bool isDestinySwitch = false;
    public float checkInterval = 0.05f;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        bool switchValue = false;

        // The switch is read before any wait, so a value that already matches finishes after a
        // single frame with no polling delay.
        do
        {
            if (isDestinySwitch)
            {
                switchValue = SwitchManager.GetDestinySwitch(switchName);
            }
            else
            {
                switchValue = SwitchManager.GetSwitch(switchName);
            }

            if (switchValue != targetValue)
            {
                // Waits only on a mismatch; a checkInterval of 0 still yields at least one frame
                // per check.
                yield return new WaitForSeconds(checkInterval);
            }
        }
        while (switchValue != targetValue);

        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
