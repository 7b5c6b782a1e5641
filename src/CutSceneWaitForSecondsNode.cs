/*
 * Pauses the cut scene for waitTime seconds of scaled game time. MoveNext then follows the to
 * port, returning null when nothing is linked.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 Wait For Seconds", 1000)]
public class CutSceneWaitForSecondsNode : CutSceneNode
{
    public float waitTime = 0.5f;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        yield return new WaitForSeconds(waitTime);
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
