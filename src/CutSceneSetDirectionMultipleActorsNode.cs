/*
 * Turns every actor wired into the cutSceneActors port toward the chosen direction, then waits 0.1
 * seconds before MoveNext follows the single to connection. A player avatar turns by having its
 * aim object moved beside it. Other unit avatars are force-aimed only while a Mirror server is
 * active. Objects without a unit avatar are mirrored by changing the sign of their x scale.
 */
using System.Collections;
using System.Collections.Generic;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 배우/컷씬 배우 방향 변경 (여러 배우)", 1000)]
public class CutSceneSetDirectionMultipleActorsNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, connectionType = ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActors;

    public CutSceneDirection direction = CutSceneDirection.Right;



    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        // Collects values from all links, since the port accepts several; an empty result ends the
        // step at once and skips the usual wait.
        var targetCutSceneActors = GetInputValues<TopdownActorRenderingMetadata>("cutSceneActors");

        if (targetCutSceneActors.Length == 0)
            yield break;

        foreach (var v in targetCutSceneActors)
        {
            if (v)
            {
                if (v.TryGetComponent(out UnitAvatar u))
                {
                    if (u is PlayerAvatar p)
                    {
                        p.NetworkaimObject.transform.position = v.transform.position + new Vector3((int)direction, -0.02f, 0);
                    }
                    else
                    {
                        if (Mirror.NetworkServer.active)
                        {
                            u.ForceAimToPosition(v.transform.position + new Vector3((int)direction, 0, 0));
                        }
                    }
                }
                else
                {
                    Vector3 localScale = v.transform.localScale;
                    // The x scale keeps its size and only takes the sign of the direction's
                    // integer value; Mathf.Sign returns 1 for 0, so a value of 0 counts as
                    // positive x.
                    localScale.x = Mathf.Abs(localScale.x) * Mathf.Sign((int)direction);
                    v.transform.localScale = localScale;
                }
            }
        }

        yield return new WaitForSeconds(0.1f);
    }

    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        // Returns the node on the to connection, or null when nothing is linked.
        return port?.node as CutSceneNode;
    }
}
