/*
 * Base for networked objects whose Despawn goes back to the factory stored in parent.
 */
using System;
using Mirror;

public abstract class NetworkObjectPoolable : NetworkBehaviour
{
    [NonSerialized] public NetworkSingleObjectPoolingFactory parent;

    public abstract void OnSpawn();
    public abstract void OnDespawn();

    public void Despawn()
    {
        parent.Despawn(this);
    }
}
