/*
 * Adds the configured parameter name to a player's savableParameters when the avatar input holds a
 * PlayerAvatar, then continues after one frame. A missing avatar, or one that is not a
 * PlayerAvatar, changes nothing.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 기타/컷씬 Savable Parameter 설정", 1000)]
public class CutSceneSetSavableParameterNode : CutSceneNode
{
    public string parameterName = "";

    [Input(ShowBackingValue.Unconnected, typeConstraint = Node.TypeConstraint.Strict)]
    public UnitAvatar avatar;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Set Savable Parameter");

        var target = GetInputValue<UnitAvatar>("avatar");

        if (target)
        {
            if(target is PlayerAvatar p)
            {
                // Nothing here checks for the name already being present before adding it.
                p.savableParameters.Add(parameterName);
            }
        }

        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
