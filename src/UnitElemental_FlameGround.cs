/*
 * Keeps the owning unit, damage and range and duration percentages as Mirror sync vars. On the
 * server, it asks DungeonManager to create a flame ground for that owner. SendFlameGroundSuccess
 * raises OnAttack for subscribers.
 */
using System;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class UnitElemental_FlameGround : NetworkBehaviour
{
    [SyncVar] public UnitAvatar unitAvatar;

    public UnitAvatar NetworkunitAvatar
    {
        get => unitAvatar;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref unitAvatar, 1uL, null);
    }

    [SyncVar] public float rangePercent = 100;
    [SyncVar] public float durationPercent = 100;
    [SyncVar] public int damage;
    public event Action OnAttack;

    public override void OnStopClient()
    {
        base.OnStopClient();


        // When the client stops, the local copy of this object is destroyed.
        Destroy(gameObject);
    }

    public void SendFlameGroundSuccess()
    {
        OnAttack?.Invoke();
    }

    [Server]
    public void CreateFlameGround(Vector2 position, float radius, int tickDuration = 3)
    {
        // Any FlameGroundDisable value above zero blocks the creation.
        if (unitAvatar.GetCustomStat(ECustomStat.FlameGroundDisable) > 0)
        {
            return;
        }

        DungeonManager.Instance.CreateFlameGround(unitAvatar, position, radius, tickDuration);
    }
}
