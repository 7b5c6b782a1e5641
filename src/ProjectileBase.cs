using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Base of every damaging projectile the server spawns (bullets, melee hitboxes and the special
/// projectiles): the spawn/initialize/despawn contract that ProjectileSpawner drives, and the
/// damage modifiers that weapons, charms and addons stack on a projectile after it is created.
/// </summary>
public abstract class ProjectileBase : NetworkBehaviour
{
    [Header("Damage Modifiers")]
    // Multiplies the projectile's own damage; weapons set it from the fire data and final-combo
    // bonuses multiply it further.
    public float defaultDamageRatio = 1f;
    // Percent added on top of the built damage, e.g. 20 turns 100 into 120.
    public float additionalDamagePercent;
    public float additionalCriticalChancePercent;
    public int additionalCriticalDamageRate;
    public float additionalCriticalDamageMultiplier = 1f;
    public int ignoreDefense;

    [Header("Swing")]
    // Tags the damage instances of this projectile (DamageInstance.flag) so hits can be grouped.
    public string swingId = "";
    // Damage scale that follow-up projectiles copy from their spawner.
    public float swingMultiplier = 1f;
    // Makes the weapon treat this projectile as the last hit of the combo.
    public bool forceFinalCombo;
    // Whether the spawn tells clients to play the swing effect.
    public bool showSwingFx = true;

    [Header("Chaos Damage Colour")]
    public bool useChaosDamageColor = true;
    public Color chaosDamageColor = new Color(0.502f, 0.157f, 0.788f, 1f);

    // Name of the prefab this projectile was spawned from; clients use it to find the prefab's
    // effects.
    [NonSerialized]
    public string spawnedPrefabName = "";

    private bool isDespawned;

    /// <summary>
    /// How many targets the projectile has hit since it was spawned.
    /// </summary>
    public abstract int HitCount { get; }

    /// <summary>
    /// Hands the projectile its combat data; runs on the server after OnSpawn and before the
    /// network spawn.
    /// </summary>
    public abstract void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType);

    /// <summary>
    /// Runs right after the projectile is instantiated, before Initialize.
    /// </summary>
    public virtual void OnSpawn()
    {
    }

    /// <summary>
    /// Runs once the projectile exists on the network.
    /// </summary>
    public virtual void OnSpawnFinalized()
    {
    }

    /// <summary>
    /// Runs when the projectile leaves play, before it is destroyed.
    /// </summary>
    public virtual void OnDespawn()
    {
    }

    /// <summary>
    /// Asks the projectile to end; forceDestroy skips the destroy effects.
    /// </summary>
    public virtual void DestroySelf(bool forceDestroy = false)
    {
        Despawn();
    }

    /// <summary>
    /// Ends the projectile: OnDespawn runs once and the object is destroyed at the end of the frame
    /// (its NetworkIdentity then leaves the network; ProjectileSpawner.Despawn also destroys it over
    /// the network right away).
    /// </summary>
    public void Despawn()
    {
        if (isDespawned)
        {
            return;
        }
        isDespawned = true;

        OnDespawn();

        Destroy(gameObject);
    }
}
