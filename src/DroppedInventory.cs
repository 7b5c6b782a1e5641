using Mirror;
using UnityEngine;

/// <summary>
/// The bag a unit leaves in the world holding its dropped inventory until it is taken back.
/// </summary>
public class DroppedInventory : MonoBehaviour
{
    public GridInventory inventory;

    /// <summary>
    /// Removes the bag from the world (on every client when it is networked).
    /// </summary>
    public void Despawn()
    {
        if (NetworkServer.active && GetComponent<NetworkIdentity>())
        {
            NetworkServer.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
