using Mirror;
using UnityEngine;

/// <summary>
/// The networked copy of a quick-slot item that the avatar holds while using it. ItemController
/// spawns it from the item's prefab and destroys it when the action ends.
/// </summary>
public class WieldingItem : NetworkBehaviour
{
    [Header("Visual")]
    // The sprite drawn in the avatar's hand.
    public Sprite visual;

    // The item entity this copy was made from; set by the controller on the server.
    public int entityID = -1;

    public ItemController Controller { get; set; }
}
