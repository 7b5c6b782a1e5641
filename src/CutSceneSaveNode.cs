/*
 * Writes a save through SaveManager in the middle of a cut scene, then hands off to the next node
 * on the "to" port.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 기타/컷씬 세이브", 1000)]
public class CutSceneSaveNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        SaveManager.Save(true);
        // After saving, the node holds the sequence for 0.3 seconds rather than a single frame.
        yield return new WaitForSeconds(0.3f);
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
