using Mirror;
using UnityEngine;

/// <summary>
/// A held scroll. Using it casts its effect prefab at the aimed position and shows the burning
/// scroll there.
/// </summary>
public class WieldingScroll : WieldingItem
{
    [Header("Scroll")]
    // Spawned at the aimed position on the server; networked when it carries a NetworkIdentity.
    public GameObject effectPrefab;

    [Server]
    public void Use(Vector3 aimedPosition)
    {
        if (effectPrefab)
        {
            var effect = Instantiate(effectPrefab, aimedPosition, Quaternion.identity);
            if (effect.GetComponent<NetworkIdentity>())
            {
                var owner = Controller ? Controller.gameObject : null;
                NetworkServer.Spawn(effect, owner);
            }
        }

        RpcShowScroll(aimedPosition);
    }

    [ClientRpc]
    private void RpcShowScroll(Vector3 position)
    {
        if (Scroll.Pool != null)
        {
            Scroll.Pool.Spawn(position).SetVisual(visual);
        }
    }
}
