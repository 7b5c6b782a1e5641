/*
 * Base class for networked combat objects. It caches the reliable network transform and decides at
 * client start whether this peer owns transform authority. It then routes position requests to
 * whichever side may write, and raises server-side and client-side events after each move.
 * Subclasses override damage application; the default only raises an event and reports success.
 */
using System;
using UnityEngine;
using Mirror;


public abstract class CombatBehaviour : NetworkBehaviour
{
    /// <summary>
    /// Filled from the same GameObject in Awake and hidden from serialization, so an inspector
    /// value never replaces it.
    /// </summary>
    [NonSerialized]
    public NetworkTransformReliable networkTransform;
    /// <summary>
    /// Set only in OnStartClient; until then, and on peers where that never runs, it stays false,
    /// so ReqSetPosition forwards the request instead of moving.
    /// </summary>
    protected bool transformAuthority = false;
    public EBodyMaterial bodyMaterial = EBodyMaterial.Flesh;

    public virtual EBodyMaterial BodyMaterial { get {return bodyMaterial;} }

    public const string BodyMaterialParameterID = "Material";
    #region Unity Behaviours
    protected virtual void OnDrawGizmos()
    {
        
    }
    protected virtual void Awake()
    {
        networkTransform = GetComponent<NetworkTransformReliable>();
    }
    protected virtual void OnDestroy()
    {
        
    }
    protected virtual void Start()
    {

    }
    protected virtual void Update()
    {
        
    }
    #endregion
    #region NetworkBehaviour
    public override void OnStartClient()
    {
        base.OnStartClient();
        // Without a NetworkTransformReliable the object never claims authority, so every request
        // is forwarded over the network.
        if (!networkTransform) { transformAuthority = false; return; }
        transformAuthority = networkTransform.authority;
    }
    /// <summary>
    /// Entry point for moving. The authority peer moves directly, a client without authority sends
    /// a Command, and the server without authority sends a TargetRpc to the owning connection.
    /// </summary>
    public void ReqSetPosition(Vector3 position, bool teleport)
    {
      Debug.Log($"ReqSetPosition : {position} {teleport}");
        // if I am the one with authority,
        // I can safely update the position.
        if (transformAuthority)
        {
            SetPosition(position, teleport);
        }

        // otherwise I am not authority (on client),
        // or I was just asked to update another unit (on server).
        else
        {
            // if on client, then ask server to set position
            // if on server, then ask clients to set it
            if (!isServer)
            {
                CmdSetPosition(position, teleport);
            }
            else // on server
            {
                // connectionToClient is the owner's connection, so only that client applies the
                // move.
                TargetSetPosition(connectionToClient, position, teleport);
            }
        }
    }
    [Command]
    void CmdSetPosition(Vector3 position, bool teleport)
    {
        SetPosition(position, teleport);
    }
    [TargetRpc]
    void TargetSetPosition(NetworkConnectionToClient conn, Vector3 position, bool teleport)
    {
        SetPosition(position, teleport);
    }
    #endregion

    protected virtual void SetPosition(Vector3 position, bool teleport)
    {
        // make sure we set the agent's position to the new one,
        // otherwise we might set it right back to where it was before
        if (!teleport)
        {
            transform.position = position;
        }
        else
        {
            transform.position = position;
        }

        // The server raises its event directly, while a client relays through CmdTeleportEvent so
        // that server listeners still fire. On a host both isServer and isClient are true, so both
        // events fire locally.
        if(isServer) { OnSetPositionServerside?.Invoke(position, teleport); }
        else
        {
          CmdTeleportEvent(position, teleport);
        }
        if(isClient) { OnSetPositionClientside?.Invoke(position, teleport); }
    }

    [Command]
    void CmdTeleportEvent(Vector3 position, bool teleport)
    {
        OnSetPositionServerside?.Invoke(position, teleport);
    }

    public event System.Action<Vector3, bool> OnSetPositionServerside;
    public event System.Action<Vector3, bool> OnSetPositionClientside;
#region Damage
    public event System.Action<DamageInstance> OnDamageApplied;
    /// <summary>
    /// After notifying listeners it always reports Success; overrides decide real outcomes.
    /// </summary>
    public virtual EApplyDamageResult ApplyDamage(DamageInstance damage)
    {
        OnDamageApplied?.Invoke(damage);
        return EApplyDamageResult.Success;
    }
    #endregion
}
