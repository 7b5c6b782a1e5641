/*
 * Sets the camera's ambient light color to lightColor, which defaults to white. It waits one frame
 * and passes control to the node connected to the "to" port, or null if there is none.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 라이트/컷씬 카메라 라이트 색상 변경", 1000)]
public class CutSceneSetCameraAmbientLight : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;
    public Color lightColor = new Color(1f, 1f, 1f);

    public override IEnumerator DoMicroEvent()
    {
        GameCamera.Instance.SetCameraAmbientLightColor(lightColor);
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
