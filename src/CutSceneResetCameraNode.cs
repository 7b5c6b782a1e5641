/*
 * Clears the temporary camera target that a set-camera step gives the tracker and logs the reset.
 * It then waits one frame and passes control to the node on the "to" port, or returns null when
 * that port is unconnected.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 카메라/컷씬 카메라 초기화", 1000)]
public class CutSceneResetCameraNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Reset Camera");
        GameCamera.Instance.targetTracker.ResetTempTarget();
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
