/*
 * Sets one boolean flag, key to value, in the current save data, then continues along the "to"
 * port.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 기타/컷씬 세이브 SetBool", 1000)]
public class CutSceneSaveSetBoolNode : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public string key = "";
    /// <summary>
    /// This defaults to true, so a freshly added node raises the flag unless the designer clears
    /// it.
    /// </summary>
    public bool value = true;

    public override IEnumerator DoMicroEvent()
    {
        SaveManager.Current.SetBool(key, value);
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
