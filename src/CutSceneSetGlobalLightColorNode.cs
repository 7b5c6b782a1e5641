/*
 * Asks the day cycle on the camera's sun-and-moon object to change to a custom light color,
 * passing whether the sun takes part and the speed, then moves on after one frame.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 라이트/컷씬 글로벌 라이트 색상 변경", 1000)]
public class CutSceneSetGlobalLightColorNode : CutSceneNode
{
    public bool applySun = true;
    public Color lightColor = Color.white;
    public float speed = 1;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        GameCamera.Instance.sunAndMoon.dayCycle.SetCustomLightColor(lightColor, applySun, speed);
        // Only one frame passes before the next node starts.
        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
