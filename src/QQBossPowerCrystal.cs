/*
 * A boss-linked crystal unit that, on clients, keeps spawning drain effects that fly from itself
 * toward its owning Unit_QQBoss while it is alive. The server sets the owner and its network
 * identity through Initialize, and the identity is a SyncVar that lets clients find the owner in
 * OnStartClient through TryResolveOwner. Client-side death hides the shadow and the animator
 * object, and DestroySelf despawns the object from the server.
 */
using Mirror;
using UnityEngine;

public class QQBossPowerCrystal : UnitAvatar
{
    [SyncVar]
    private NetworkIdentity ownerIdentity; //QliphothQueen
    private Unit_QQBoss owner;

    public bool isDestroyed;

    public ConnectedSpriteRenderer connectionPrefab;
    private ConnectedSpriteRenderer connectionInstance;


    [Header("Connection : Drain")]
    public GameObject drainFxPrefab;

    public Timer drainFxIntervalTimer = new Timer(0.1f);

    protected override void Update()
    {
        base.Update();
        // The effect needs a resolved owner, so a client that could not resolve one never shows
        // drain effects.
        if (isClient && !IsDead && owner && drainFxIntervalTimer.Update(Time.deltaTime))
        {
            var drainFx = Instantiate(drainFxPrefab, transform.position + Vector3.up * TopdownActor.CenterYPos, Quaternion.identity);
            drainFx.GetComponent<AskardExecutionFx>().SetMove(owner.TopdownActor.Position_Center);

            // Each spawn shortens the interval by 10 percent, down to a floor of 0.075 s: 0.1,
            // then 0.09, 0.081, then 0.0729, which is clamped to 0.075.
            drainFxIntervalTimer.time *= 0.9f;
            drainFxIntervalTimer.time = Mathf.Clamp(drainFxIntervalTimer.time, 0.075f, 99f);

        }
    }
    protected override void Awake()
    {
        base.Awake();
        initializeTransitionOnStart = false;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Owner lookup only runs when a connection prefab is assigned, so without one, owner stays
        // null on pure clients.
        if (connectionPrefab)
        {
            TryResolveOwner();
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        EndConnection();
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        EndConnection();

        TopdownActor.InactiveShadow();
        if (TopdownActor.animator)
            TopdownActor.animator.gameObject.SetActive(false);
    }

    private void EndConnection()
    {
        if (connectionInstance)
        {
            connectionInstance.transform.SetParent(null, true);
            connectionInstance.PlayEnd();
            connectionInstance = null;
        }
    }

    public void Initialize(Unit_QQBoss owner)
    {
        this.owner = owner;
        // A null owner also clears the synced identity, so clients then have nothing to resolve.
        ownerIdentity = owner ? owner.netIdentity : null;
    }

    /// <summary>
    /// Returns true as soon as owner is known, otherwise reads Unit_QQBoss from the synced
    /// identity, and returns false when the identity is null or has no such component.
    /// </summary>
    private bool TryResolveOwner()
    {
        if (owner)
        {
            return true;
        }

        if(ownerIdentity)
        {
            owner = ownerIdentity.GetComponent<Unit_QQBoss>();
        }

        return owner;
    }

    [Server]
    public void DestroySelf()
    {
        NetworkServer.Destroy(gameObject);
    }
}
