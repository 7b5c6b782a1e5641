/*
 * Shows or hides a cut-scene actor by toggling the GameObject of the rendering metadata wired into
 * cutSceneActor. It then continues along the "to" port.
 */
using System.Collections;
using UnityEngine;
using XNode;
using Mirror;

[CreateNodeMenu("컷씬 배우/컷씬 배우 SetActive", 1000)]
public class CutSceneSetActiveNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public bool active = true;

    public override IEnumerator DoMicroEvent()
    {
        TopdownActorRenderingMetadata targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor", null);
        // Unity's overloaded == also treats a destroyed actor as null, so a deleted actor ends the
        // coroutine without the one-frame wait.
        if (targetCutSceneActor == null)
            yield break;
        targetCutSceneActor.gameObject.SetActive(active);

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
