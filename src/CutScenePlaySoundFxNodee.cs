/*
 * Plays an FMOD event attached to the camera tracker's current target, so the sound follows that
 * object. It waits one frame and then steps to whichever node the "to" port connects to, or ends
 * the chain with null.
 */
using System.Collections;
using UnityEngine;
using XNode;
using Mirror;

[NodeWidth(330)]
[CreateNodeMenu("컷씬 사운드/컷씬 Sound FX 재생", 1000)]
public class CutScenePlaySoundFxNodee : CutSceneNode
{
    public FMODUnity.EventReference path;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        FMOD.Studio.EventInstance instance = FMODUnity.RuntimeManager.CreateInstance(path);
        FMODUnity.RuntimeManager.AttachInstanceToGameObject(instance, GameCamera.Instance.targetTracker.Target, (Rigidbody2D)null);
        // Releasing right after start lets FMOD free the instance once playback finishes, and the
        // handle is not used again.
        instance.start();
        instance.release();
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
