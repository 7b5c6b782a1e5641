/*
 * Ends the snare on the unit avatar of the actor from the cutSceneActor port, then waits 0.1
 * seconds before following the to port. Only an active Mirror server makes the call. A client logs
 * an error instead, and an actor without a UnitAvatar is passed over.
 */
using System.Collections;
using XNode;
using UnityEngine;
using Mirror;

[Node.CreateNodeMenu("컷씬 배우/속박 종료", 1000)]
public class CutSceneStopSnareNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, Node.ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        var targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor");

        // Requires an actor, because the value is dereferenced without a null check.
        if (targetCutSceneActor.gameObject.TryGetComponent(out UnitAvatar u))
        {
            if (NetworkServer.active)
            {
                // Always passes true; this node has no setting for that argument.
                u.StopSnare(true);
            }
            else
            {
                Debug.LogError("CutSceneStopSnareNode : Server Only");
            }
        }

        yield return new WaitForSeconds(0.1f);
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
