/*
 * Starts a camera shake at the position of the Transform from the shakePosition port and continues
 * after one frame, without waiting for the shake to end.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 카메라/컷씬 카메라 흔들기", 1000)]
public class CutSceneShakeCameraNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, typeConstraint = Node.TypeConstraint.Strict)]
    public Transform shakePosition;

    public float time = 1;
    public float shakeAngle = 0;
    public float shakePower = 0.1f;
    public EShakeCameraType type = EShakeCameraType.Impact;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Shake Camera");

        // A Transform must be supplied, because its position is read below without a null check.
        var position = GetInputValue<Transform>("shakePosition");

        // The vector for shakeAngle is scaled by shakePower, which sets the strength along that
        // direction; the shake type and time are passed along with it.
        GameCamera.Instance.targetTracker.CreateCameraShaking(position.position, type, BratavexUtility.GetVector2FromAngle(shakeAngle) * shakePower, time, 1);

        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
