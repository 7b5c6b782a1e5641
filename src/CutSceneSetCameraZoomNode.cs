/*
 * Changes the camera zoom over time seconds, with 5.625 treated specially. That value resets the
 * zoom, and any other value sets it.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 카메라/컷씬 카메라 줌", 1000)]
public class CutSceneSetCameraZoomNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public float zoom = 5.625f;
    public float time = 1f;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Shake Camera");
        // Because the comparison uses Mathf.Epsilon, only a zoom equal to 5.625 takes the reset
        // path, while 5.6 calls SetZoom(5.6, time).
        if (Mathf.Abs(5.625f - zoom) < Mathf.Epsilon)
            GameCamera.Instance.targetTracker.ResetZoom(time);
        else
            GameCamera.Instance.targetTracker.SetZoom(zoom, time);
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
