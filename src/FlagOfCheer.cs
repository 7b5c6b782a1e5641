using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A planted flag that speeds up the players of its owner's faction standing within its radius
/// (speed in percent, e.g. 20 moves them 20% faster) until it falls after its time.
/// </summary>
public class FlagOfCheer : NetworkBehaviour
{
    private UnitAvatar owner;
    private float remainingTime;
    private float radius;
    private float speedBonus;
    private bool initialized;

    // Players currently cheered, with the multiplier each one was given.
    private readonly Dictionary<UnitAvatar, float> cheered = new Dictionary<UnitAvatar, float>();

    /// <param name="owner">The player who planted the flag.</param>
    /// <param name="time">Seconds the flag stands.</param>
    /// <param name="radius">Reach of the cheer in tiles.</param>
    /// <param name="speed">Move speed bonus in percent.</param>
    public void Initialize(UnitAvatar owner, float time, float radius, int speed)
    {
        this.owner = owner;
        remainingTime = time;
        this.radius = radius;
        speedBonus = speed / 100f;
        initialized = true;
    }

    private void Update()
    {
        if (!isServer || !initialized)
        {
            return;
        }

        remainingTime -= Time.deltaTime;
        if (remainingTime <= 0f)
        {
            initialized = false;
            EndCheerAll();
            NetworkServer.Destroy(gameObject);
            return;
        }

        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar)
            {
                continue;
            }
            var player = spawner.PlayerAvatar;
            bool inside = !player.IsDead
                && (!owner || player.faction == owner.faction)
                && (player.transform.position - transform.position).magnitude <= radius;

            if (inside && !cheered.ContainsKey(player))
            {
                cheered.Add(player, speedBonus);
                player.NetworklocalMoveSpeedMultiplier = player.localMoveSpeedMultiplier + speedBonus;
            }
            else if (!inside && cheered.ContainsKey(player))
            {
                EndCheer(player);
            }
        }
    }

    private void OnDestroy()
    {
        EndCheerAll();
    }

    private void EndCheer(UnitAvatar player)
    {
        if (cheered.TryGetValue(player, out float bonus))
        {
            cheered.Remove(player);
            if (player)
            {
                player.NetworklocalMoveSpeedMultiplier = player.localMoveSpeedMultiplier - bonus;
            }
        }
    }

    private void EndCheerAll()
    {
        foreach (var player in new List<UnitAvatar>(cheered.Keys))
        {
            EndCheer(player);
        }
    }
}
