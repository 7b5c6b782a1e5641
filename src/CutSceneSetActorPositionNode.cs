/*
 * Teleports a cut-scene actor, which must carry a UnitAvatar, to a target Transform's position
 * after halting any running. It can also make that spot the actor's AI first stay position. With
 * no actor the node just waits one frame, while after a move it ends without that wait. Control
 * then passes to the "to" port's node.
 */
using System.Collections;
using UnityEngine;
using XNode;
using Mirror;

[CreateNodeMenu("컷씬 배우/컷씬 배우 위치 변경", 1000)]
public class CutSceneSetActorPositionNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public Transform targetPosition;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public bool changeAIStayPosition = false;

    public override IEnumerator DoMicroEvent()
    {
        TopdownActorRenderingMetadata targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor", null);
        Transform targetPos = GetInputValue<Transform>("targetPosition", null);
        if(targetCutSceneActor && targetCutSceneActor.TryGetComponent<UnitAvatar>(out UnitAvatar actor))
        {
            // A missing target position ends the step before anything is stopped or moved.
            if (!targetCutSceneActor || !targetPos)
                yield break;
            actor.StopRun();
            if(actor.TryGetComponent<PlayerLocalDataStorage>(out PlayerLocalDataStorage playerRun))
            {
                playerRun.StopRun();
                playerRun.StopRunningCountdown();
            }
            actor.ReqSetPosition(targetPos.position);
            // The stay position is changed only on an active server, with the option on and a
            // UnitAI_NewBasic present.
            if(changeAIStayPosition && NetworkServer.active && actor.TryGetComponent<UnitAI_NewBasic>(out UnitAI_NewBasic ai))
            {
                ai.SetFirstStayPosition(targetPos.position);
            }
        }
        else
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
