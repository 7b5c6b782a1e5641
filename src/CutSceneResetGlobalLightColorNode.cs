/*
 * Undoes a custom global light color by calling ResetCustomLightColor on the camera's day cycle.
 * It waits one frame and hands control to the node on the "to" port, or returns null when that
 * port has no connection.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 라이트/컷씬 글로벌 라이트 색상 리셋", 1000)]
public class CutSceneResetGlobalLightColorNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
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
