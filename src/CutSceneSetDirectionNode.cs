/*
 * Turns one actor toward the configured direction, then waits 0.1 seconds before MoveNext follows
 * the to port. A player avatar turns by having its aim object placed one direction step to the
 * side, slightly lower. A non-player unit avatar is force-aimed only on an active Mirror server.
 * An object without a unit avatar is mirrored by flipping its x scale.
 */
using System.Collections;
using System.Collections.Generic;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 배우/컷씬 배우 방향 변경", 1000)]
public class CutSceneSetDirectionNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;

    public CutSceneDirection direction = CutSceneDirection.Right;



    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        // Reads a single actor even though the port allows several links; a missing or destroyed
        // actor skips the step without waiting.
        var targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor");

        if (!targetCutSceneActor)
            yield break;

        if(targetCutSceneActor.TryGetComponent(out UnitAvatar u))
        {
            if (u is PlayerAvatar p)
            {
                p.NetworkaimObject.transform.position = targetCutSceneActor.transform.position + new Vector3((int)direction, -0.02f, 0);
            }
            else
            {
                if (Mirror.NetworkServer.active)
                {
                    // On a pure client nothing happens here, so non-player actors turn only when
                    // this runs on the server.
                    u.ForceAimToPosition(targetCutSceneActor.transform.position + new Vector3((int)direction, 0, 0));
                }
            }
        }
        else
        {
            Vector3 localScale = targetCutSceneActor.transform.localScale;
            localScale.x = Mathf.Abs(localScale.x) * Mathf.Sign((int)direction);
            targetCutSceneActor.transform.localScale = localScale;
        }

        yield return new WaitForSeconds(0.1f);
    }

    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
