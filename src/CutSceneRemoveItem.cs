/*
 * Takes the configured item out of the observing player's grid inventory, if the player holds it.
 * It then waits one frame and continues along the "to" port.
 */
using System.Collections;
using UnityEngine;
using XNode;

[CreateNodeMenu("컷씬 플레이어/컷씬 플레이어 아이템 제거", 1000)]
public class CutSceneRemoveItem : CutSceneNode
{
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public ItemEntity item;

    public override IEnumerator DoMicroEvent()
    {
        PlayerAvatar playerAvatar = GameCamera.Instance.Observer;
        if (playerAvatar.Inventory != null)
        {
            // Inventory changes happen inside a GridInventory.Permission scope, which the using
            // block disposes even if removal throws.
            using (new GridInventory.Permission(playerAvatar.Inventory))
            {
                // HasItem reports where the item sits in the grid, and that X and Y cell is what
                // ForceRemoveItem takes.
                if (playerAvatar.Inventory.HasItem(item, out sbyte itemX, out sbyte itemY, out sbyte slotIndex))
                {
                    playerAvatar.Inventory.ForceRemoveItem(itemX, itemY);
                }
            }
        }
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
