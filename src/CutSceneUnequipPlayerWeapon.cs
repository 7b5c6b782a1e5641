/*
 * Unequips the weapon on the camera's observer object through its WeaponControllerSimple
 * component, then moves on after one frame.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 플레이어/컷씬 플레이어 무기 제거", 1000)]
[Node.NodeWidth(360)]
public class CutSceneUnequipPlayerWeapon : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        // The observer must carry a WeaponControllerSimple, because the component is used without
        // a null check.
        GameCamera.Instance.Observer.GetComponent<WeaponControllerSimple>().UnequipWeapon();
        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
