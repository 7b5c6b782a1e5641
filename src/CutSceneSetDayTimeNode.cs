/*
 * Sets the dungeon's time of day through DungeonManager.SetTime, waits one frame, and continues
 * along the "to" port.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 기타/컷씬 시간 설정", 1000)]
public class CutSceneSetDayTimeNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    /// <summary>
    /// The inspector limits time to the 0 to 1 range, but values set from code are not clamped
    /// here.
    /// </summary>
    [Range(0f, 1f)]
    public float time = 0f;

    public override IEnumerator DoMicroEvent()
    {
        DungeonManager.Instance.SetTime(time);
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
