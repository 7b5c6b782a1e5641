/*
 * Points the camera tracker at a Transform from the cameraPosition port as a temporary target. The
 * target comes with an offset, a choice between an immediate jump and movement, and a speed
 * multiplier. The node then continues along the "to" port.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 카메라/컷씬 카메라 지정", 1000)]
public class CutSceneSetCameraNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public Transform cameraPosition;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;
    public bool immediately;
    public Vector3 offset = Vector3.zero;
    public float cameraMoveSpeedMultiplier = 1f;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Set Camera");
        Transform targetCameraPosition = GetInputValue<Transform>("cameraPosition", null);
        // Any earlier temporary target is cleared before the new one is set.
        GameCamera.Instance.targetTracker.ResetTempTarget();
        GameCamera.Instance.targetTracker.SetTempTarget(targetCameraPosition, offset, 9999f, immediately);
        // The multiplier is applied after SetTempTarget, so it governs movement toward the target
        // just set.
        GameCamera.Instance.targetTracker.SetTempTargetCameraMoveSpeedMultiplier(cameraMoveSpeedMultiplier);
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
