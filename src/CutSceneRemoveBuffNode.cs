/*
 * Removes the buff named by buffID from the actor wired into the target port, then moves to the
 * node on the "to" port. Removal runs only on an active Mirror server and only when
 * UnitDatabase.GetBuff finds the ID. Otherwise the node does nothing but wait one frame.
 */
using System.Collections;
using UnityEngine;
using XNode;
using Mirror;

[CreateNodeMenu("컷씬 배우/배우 버프 제거", 1000)]
public class CutSceneRemoveBuffNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata target;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;
    
    public string buffID = "";

    public override IEnumerator DoMicroEvent()
    {
        if (NetworkServer.active && UnitDatabase.GetBuff(buffID))
        {
            TopdownActorRenderingMetadata targetRender = GetInputValue("target", (TopdownActorRenderingMetadata)null);
            if (targetRender)
            {
                // The buff is ended through the actor's UnitAvatar component, so a target without
                // one is skipped.
                UnitAvatar avatar = targetRender.GetComponent<UnitAvatar>();
                if (avatar)
                {
                    avatar.ForcedEndBuff(buffID);
                }
            }
        }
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
