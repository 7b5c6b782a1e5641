/*
 * Networked pickup orb tied to the boss. On the server it checks every 0.25 s by default whether a
 * living player is near a point above it, and on pickup adds a stack to the owning boss. It also
 * ends when the owner disappears or its life timer, 8 s by default, runs out. Every ending goes
 * through RequestDestroy, which hides the sprite, tells clients to play the acquire or end effect
 * and starts a short delay before network destruction. OnStopServer then tells the owner the orb
 * is gone.
 */
using Mirror;
using UnityEngine;

public class QQBossMouseOrb : NetworkBehaviour
{
  private Unit_QQBoss owner;
  public SpriteRenderer spriteRenderer;

  [Header("Pickup")]
  public float pickupDistance = 1.5f;
  public Timer pickupCheckTimer = new(0.25f);
  public float pickupCheckOffeset = 1f;
  [Header("Fx")]
  public GameObject acquireFxPrefab;
  public GameObject endFxPrefab;
  public FMODUnity.EventReference acquireSoundEvent;

  [Header("Lifetime")]
  public Timer lifeTimer = new(8f);

  private void OnDrawGizmos()
  {
    Gizmos.color = Color.magenta;
    Gizmos.DrawWireSphere(transform.position + Vector3.up * pickupCheckOffeset, Mathf.Max(0f, pickupDistance));
  }

  [Server]
  public void Initialize(Unit_QQBoss owner)
  {
    this.owner = owner;
  }

  private bool destroyRequested;

  [ServerCallback]
  private void Update()
  {
    if (destroyRequested)
    {
      if (destroyDelayTimer.Update(Time.deltaTime))
      {
        NetworkServer.Destroy(gameObject);
      }
      return;
    }

    if (!owner)
    {
      RequestDestroy(false);
      return;
    }

    if (lifeTimer.Update(Time.deltaTime))
    {
      RequestDestroy(false);
      return;
    }

    if (pickupCheckTimer.Update(Time.deltaTime))
    {
      CheckPlayerPickup();
    }
  }

  public override void OnStopServer()
  {
    if (owner)
    {
      owner.NotifyMouseOrbRemoved(this);
    }
    base.OnStopServer();
  }

  [Server]
  private void CheckPlayerPickup()
  {
    // Compared squared: with the default 1.5 the limit is 2.25, so a player at offset (1, 1) from
    // the check point, squared distance 2, picks it up. The first player found wins, and the stack
    // is added once.
    float pickupDistSq = pickupDistance * pickupDistance;
    foreach (PlayerSpawner player in PlayerSpawner.MultiplayerList)
    {
      if (!player || !player.PlayerAvatar || player.PlayerAvatar.IsDead)
      {
        continue;
      }

      Vector2 offset = player.PlayerAvatar.transform.position - transform.position - Vector3.up * pickupCheckOffeset;
      if (offset.sqrMagnitude > pickupDistSq)
      {
        continue;
      }

      if (owner)
      {
        owner.AddMouseOrbStack();
      }
      RequestDestroy(true);
      return;
    }
  }

  private Timer destroyDelayTimer = new(0.25f);

  [Server]
  public void RequestDestroy(bool acquired)
  {
    // Guarded so that repeated calls send only one effect RPC and start only one delay.
    if (destroyRequested)
      return;
    destroyRequested = true;
    spriteRenderer.enabled = false;
    if (acquired)
    {
      RpcCreateAcquireFx(transform.position);
    }
    else
    {
      RpcCreateEndFx(transform.position);
    }
  }

  [ClientRpc]
  private void RpcCreateAcquireFx(Vector3 position)
  {
    if (acquireFxPrefab)
    {
      SpriteFx.Pool.Spawn(acquireFxPrefab, position, null);
    }
    if (!acquireSoundEvent.IsNull)
    {
      FMODUnity.RuntimeManager.PlayOneShot(acquireSoundEvent, position);
    }
  }

  [ClientRpc]
  private void RpcCreateEndFx(Vector3 position)
  {
    if (endFxPrefab)
    {
      SpriteFx.Pool.Spawn(endFxPrefab, position, null);
    }
  }
}
