/*
 * Plays a one-shot FMOD event at a world position taken from the soundPosition input port. When
 * that port gives nothing, it falls back to the observing player's position, and it logs an error
 * if neither exists. DoMicroEvent fires the sound and yields one frame. MoveNext then follows the
 * single "to" connection to the next node, or returns null when unconnected.
 */
using System.Collections;
using UnityEngine;
using XNode;

[NodeWidth(330)]
[CreateNodeMenu("컷씬 사운드/컷씬 3D 사운드 재생", 1000)]
public class CutScenePlaySound3DNode : CutSceneNode
{
    public FMODUnity.EventReference path;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public Transform soundPosition;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        Transform soundPositionTransform = GetInputValue<Transform>("soundPosition", null);
        // Unity's bool conversion treats a destroyed Transform as missing, so a stale reference
        // also drops through to the observer fallback.
        if (soundPositionTransform)
            FMODUnity.RuntimeManager.PlayOneShot(path, soundPositionTransform.position);
        else if (GameCamera.Instance && GameCamera.Instance.Observer)
            FMODUnity.RuntimeManager.PlayOneShot(path, GameCamera.Instance.Observer.transform.position);
        else
            Debug.LogError("CutScenePlaySound3DNode: soundPosition is not set");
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
