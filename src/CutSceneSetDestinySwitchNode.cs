/*
 * Sets a named destiny switch through SwitchManager, optionally with notification. It waits one
 * frame and passes control to the node on the "to" port, or null when unconnected.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 기타/컷씬 운명 개변", 1000)]
public class CutSceneSetDestinySwitchNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public string switchName = "";
    public bool switchValue = true;
    /// <summary>
    /// This is forwarded unchanged as the third argument of SetDestinySwitch and is off by default.
    /// </summary>
    public bool notify = false;

    public override IEnumerator DoMicroEvent()
    {
        SwitchManager.SetDestinySwitch(switchName, switchValue, notify);
        yield return null;
    }

    public override CutSceneNode MoveNext()
    {
        NodePort nodePort = GetOutputPort("to").Connection;
        if (nodePort != null)
            return nodePort.node as CutSceneNode;
        else
            return null;
    }
}
