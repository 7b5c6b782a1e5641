/*
 * Sets a named switch to the configured value through SwitchManager, then continues after one
 * frame.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 기타/컷씬 스위치", 1000)]
public class CutSceneSetSwitchNode : CutSceneNode
{
    public string switchName = "";
    public bool switchValue = true;
    public bool isServerOnly = false;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        // With isServerOnly cleared, every peer applies the switch; with it set, only a process
        // with an active Mirror server does, so pure clients skip the write.
        if (!isServerOnly || Mirror.NetworkServer.active)
        {
            SwitchManager.SetSwitch(switchName, switchValue);
        }

        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
