/*
 * Starts a snare on the unit avatar of the actor from the cutSceneActor port, passing the effect
 * flag and the height, then waits 0.1 seconds before moving on. The call is made only on an active
 * Mirror server. On clients an error is logged instead, and actors without a UnitAvatar are left
 * alone.
 */
using System.Collections;
using XNode;
using UnityEngine;
using Mirror;

[Node.CreateNodeMenu("컷씬 배우/속박 시작", 1000)]
public class CutSceneStartSnareNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, Node.ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;

    public bool showSnareFx = true;
    public float height = 1.5f;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        var targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor");

        // Requires an actor, because the value is dereferenced directly.
        if (targetCutSceneActor.gameObject.TryGetComponent(out UnitAvatar u))
        {
            if (NetworkServer.active)
            {
                u.StartSnare(showSnareFx, height);
            }
            else
            {
                Debug.LogError("CutSceneStartSnareNode : Server Only");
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
