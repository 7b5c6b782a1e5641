using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// The hazard zones of the demon book's arena. While the boss has them armed, anything the boss may
/// hit that stands in a zone takes the zone's damage every tickInterval seconds; the zones show on
/// every peer while armed.
/// </summary>
public class Environment_Demonbook : NetworkBehaviour
{
    [System.Serializable]
    public class Zone
    {
        /// <summary>
        /// Corners relative to this object.
        /// </summary>
        public Vector2 bottomLeft = new Vector2(-1f, -1f);
        public Vector2 topRight = new Vector2(1f, 1f);
        /// <summary>
        /// Shown while the zone is armed.
        /// </summary>
        public GameObject visual;
    }

    public Zone[] zones = new Zone[0];
    public float tickInterval = 1f;

    [SyncVar(hook = "HookIsActive")]
    public bool isActive;

    public bool NetworkisActive
    {
        get => isActive;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isActive, 1uL, HookIsActive);
    }

    UnitAvatar owner;
    float damage;
    float tickTimer;
    readonly Collider2D[] hits = new Collider2D[32];
    readonly List<CombatBehaviour> hitThisTick = new List<CombatBehaviour>();

    private void Start()
    {
        ApplyVisuals();
    }

    [Server]
    public void ActivateZoneOnServer(UnitAvatar boss, float damage)
    {
        owner = boss;
        this.damage = damage;
        tickTimer = 0f;
        NetworkisActive = true;
    }

    [Server]
    public void DeactivateZoneOnServer()
    {
        NetworkisActive = false;
        owner = null;
    }

    private void Update()
    {
        if (!isServer || !isActive)
        {
            return;
        }
        if (!owner || owner.IsDead)
        {
            DeactivateZoneOnServer();
            return;
        }

        tickTimer += Time.deltaTime;
        if (tickTimer < tickInterval)
        {
            return;
        }
        tickTimer = 0f;

        long hostileLayers = owner.GetHostileFactionLayers(EDamageFromType.Trap);
        hitThisTick.Clear();
        foreach (var zone in zones)
        {
            Vector2 center = (Vector2)transform.position + (zone.bottomLeft + zone.topRight) * 0.5f;
            Vector2 size = zone.topRight - zone.bottomLeft;
            int count = Physics2D.OverlapBoxNonAlloc(center, size, 0f, hits);
            for (int i = 0; i < count; i++)
            {
                if (!hits[i] || !hits[i].TryGetComponent<Hitbox>(out var hitbox))
                {
                    continue;
                }
                var combat = hitbox.GetCombatBehaviour();
                // A target standing in two zones is hit once a tick.
                if (!combat || combat == owner || hitThisTick.Contains(combat))
                {
                    continue;
                }
                hitThisTick.Add(combat);
                var damageInstance = DamageInstance.GetDamage(owner, "Environment_Demonbook", combat.transform.position, hostileLayers, damage,
                    EDamageType.ElementalEffectDamage, EDamageFromType.Trap, Vector2.zero, 0, 0f);
                combat.ApplyDamage(damageInstance);
            }
        }
    }

    void HookIsActive(bool oldValue, bool newValue)
    {
        ApplyVisuals();
    }

    void ApplyVisuals()
    {
        foreach (var zone in zones)
        {
            if (zone.visual)
            {
                zone.visual.SetActive(isActive);
            }
        }
    }
}
