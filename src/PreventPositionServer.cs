using Mirror;
using UnityEngine;

/// <summary>
/// Lets the server keep a unit inside an area although the unit's movement is simulated by its
/// owner: the server's request is passed to the owner's TopdownRigidbody, in its own prevent slot.
/// </summary>
[RequireComponent(typeof(TopdownRigidbody))]
public class PreventPositionServer : NetworkBehaviour
{
    // The slot of TopdownRigidbody's prevent areas that the server drives.
    public const int ServerPreventSlot = 4;

    private TopdownRigidbody topdownRigidbody;

    private void Awake()
    {
        topdownRigidbody = GetComponent<TopdownRigidbody>();
    }

    [Server]
    public void PreventPositionServerAuthority(Vector3 bottomLeft, Vector3 topRight)
    {
        RpcPreventPosition(bottomLeft, topRight);
    }

    [Server]
    public void ResetPreventPositionServerAuthority()
    {
        RpcResetPreventPosition();
    }

    [ClientRpc]
    private void RpcPreventPosition(Vector3 bottomLeft, Vector3 topRight)
    {
        if (topdownRigidbody)
        {
            topdownRigidbody.PreventPosition(ServerPreventSlot, bottomLeft, topRight);
        }
    }

    [ClientRpc]
    private void RpcResetPreventPosition()
    {
        if (topdownRigidbody)
        {
            topdownRigidbody.ResetPreventPosition(ServerPreventSlot);
        }
    }

    public override bool Weaved() => true;
}
