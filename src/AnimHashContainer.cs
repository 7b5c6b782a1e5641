/*
 * Caches animator hash codes by name behind a lazily created singleton. The constructor fills the
 * fixed parameter fields through GetHash, so those names are already in the cache. Any other name,
 * such as an Animator2D state, is hashed on its first request and read from the dictionary after
 * that.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hashes of the animator parameter and state names, computed once. GetHash caches any other name,
/// so Animator2D states and Animator parameters share one lookup.
/// </summary>
public class AnimHashContainer
{
    /// <summary>
    /// Created on the first read of Instance and kept for the rest of the run.
    /// </summary>
    private static AnimHashContainer instance;
    public static AnimHashContainer Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new AnimHashContainer();
            }
            return instance;
        }
    }

    /// <summary>
    /// Keyed by exact, case-sensitive name. It grows by one entry per distinct name and is never
    /// cleared.
    /// </summary>
    private readonly Dictionary<string, int> hashes = new Dictionary<string, int>();

    // Weapon animator parameters
    public readonly int AttackHash;
    public readonly int SweepHash;
    public readonly int DashAttackHash;
    public readonly int ParryHash;
    public readonly int GuardHash;
    public readonly int SweepNumHash;
    public readonly int FuryNumHash;
    public readonly int ParryNumHash;
    public readonly int IsChargingHash;
    public readonly int AlwaysSheathHash;
    public readonly int RollingAttackHash;
    public readonly int AttachSpeedHash;
    public readonly int AttackMoveSetHash;

    // Item animator parameters
    public readonly int StuckHash;
    public readonly int ThrowHash;
    public readonly int UseScrollHash;

    // Magic weapon parameters
    public readonly int WeaponMagic_ChannelingHash;
    public readonly int WeaponMagic_ChannelingFailedHash;
    public readonly int WeaponMagic_IsUsingHash;

    /// <summary>
    /// Private, so Instance is the only way to get one.
    /// </summary>
    private AnimHashContainer()
    {
        // Each field holds the Animator.StringToHash value of the string passed here, for example
        // AttachSpeedHash holds the hash of "AttackSpeed".
        AttackHash = GetHash("Attack");
        SweepHash = GetHash("Sweep");
        DashAttackHash = GetHash("DashAttack");
        ParryHash = GetHash("Parry");
        GuardHash = GetHash("Guard");
        SweepNumHash = GetHash("SweepNum");
        FuryNumHash = GetHash("FuryNum");
        ParryNumHash = GetHash("ParryNum");
        IsChargingHash = GetHash("IsCharging");
        AlwaysSheathHash = GetHash("AlwaysSheath");
        RollingAttackHash = GetHash("RollingAttack");
        AttachSpeedHash = GetHash("AttackSpeed");
        AttackMoveSetHash = GetHash("AttackMoveSet");

        StuckHash = GetHash("Stuck");
        ThrowHash = GetHash("Throw");
        UseScrollHash = GetHash("UseScroll");

        WeaponMagic_ChannelingHash = GetHash("WeaponMagic_Channeling");
        WeaponMagic_ChannelingFailedHash = GetHash("WeaponMagic_ChannelingFailed");
        WeaponMagic_IsUsingHash = GetHash("WeaponMagic_IsUsing");
    }

    /// <summary>
    /// Same hash as Animator.StringToHash (case-sensitive); a null name hashes like "".
    /// </summary>
    public int GetHash(string name)
    {
        // A Dictionary key cannot be null, so null is mapped to "" first; GetHash(null) and
        // GetHash("") return the same value and share one entry.
        name ??= "";
        // The first request computes and stores the hash; later requests for the same name return
        // the stored value.
        if (!hashes.TryGetValue(name, out int hash))
        {
            hash = Animator.StringToHash(name);
            hashes.Add(name, hash);
        }
        return hash;
    }
}
