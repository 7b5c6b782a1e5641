using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A cast magic in the world. Charm_Magic takes one from <see cref="Pool"/>, hands it the cast data
/// with <see cref="CreateMagic"/> and starts it with <see cref="StartMagic"/>; the skill then runs
/// its own server update until it calls <see cref="Despawn"/>. The prefab also answers the
/// tooltip's questions (effect text, specs, keywords, max level).
/// </summary>
public class ActiveSkill : NetworkBehaviour
{
    /// <summary>
    /// Whose effect a client is looking at: its own player's or a party member's.
    /// </summary>
    public enum SelfType
    {
        Me,
        PartyMember
    }

    public static ActiveSkillSpawner<ActiveSkill> Pool { get; set; } = null;

    [Header("Tooltip")]
    public LocalizedString effectString = new LocalizedString();
    public LocalizedString specsHeaderString = new LocalizedString();
    public LocalizedString specsValueString = new LocalizedString();

    [Header("Cast")]
    [SyncVar]
    public UnitAvatar Caster;

    public UnitAvatar NetworkCaster
    {
        get => Caster;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Caster, 1uL, null);
    }

    [SyncVar]
    public Vector3 castStartPos;

    public Vector3 NetworkcastStartPos
    {
        get => castStartPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref castStartPos, 2uL, null);
    }

    [SyncVar]
    public Vector3 castTargetPos;

    public Vector3 NetworkcastTargetPos
    {
        get => castTargetPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref castTargetPos, 4uL, null);
    }

    [SyncVar]
    public float castStartHeight;

    public float NetworkcastStartHeight
    {
        get => castStartHeight;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref castStartHeight, 8uL, null);
    }

    [SyncVar]
    public int level;

    public int Networklevel
    {
        get => level;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref level, 16uL, null);
    }

    [SyncVar]
    public int chargingTier;

    public int NetworkchargingTier
    {
        get => chargingTier;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chargingTier, 32uL, null);
    }

    // Server-side cast data.
    protected float power = 1f;
    private int cost;
    private int mpSkillDamage;

    private bool isStarted;
    private bool isDespawned;

    /// <summary>
    /// Every projectile the skill fires is reported here, so charms can add to it.
    /// </summary>
    public Action<ProjectileBase> OnCreateProjectile;

    public Vector3 CastStartPos => castStartPos;
    public Vector3 CastTargetPos => castTargetPos;
    public float CastStartHeight => castStartHeight;
    public int Level => level;
    public int ChargingTier => chargingTier;

    /// <summary>
    /// Mana paid for this cast (0 when it was free).
    /// </summary>
    public int Cost => cost;

    /// <summary>
    /// The caster's MPSKILLDAMAGE percent at cast time.
    /// </summary>
    public int MpSkillDamage => mpSkillDamage;

    /// <summary>
    /// The magic charm that cast this skill, or null for a cast without one.
    /// </summary>
    public Charm_Magic Charm { get; private set; }

    public ActiveSkillEntity Entity { get; private set; }

    #region Tooltip

    /// <summary>
    /// The largest level the skill's tables support; subclasses raise it to their longest table.
    /// </summary>
    public virtual int GetPossibleMaxLevel()
    {
        return 1;
    }

    /// <summary>
    /// The values the effect and specs texts fill in for a level.
    /// </summary>
    public virtual Loc.KeywordValue[] BuildKeywords(int level)
    {
        return new Loc.KeywordValue[0];
    }

    public virtual string GetEffectString(int level, bool calculateWithAP, float ap = 0f)
    {
        return Loc.Convert(effectString.ToString(), BuildKeywords(level));
    }

    public virtual string GetSpecsHeader(int level)
    {
        return Loc.Convert(specsHeaderString.ToString(), BuildKeywords(level));
    }

    public virtual string GetSpecsValue(int level)
    {
        return Loc.Convert(specsValueString.ToString(), BuildKeywords(level));
    }

    /// <summary>
    /// Whether the skill deals damage, so the charm computes its attack power.
    /// </summary>
    public virtual bool IsAttackMagic()
    {
        return false;
    }

    #endregion

    #region AOE Warning

    /// <summary>
    /// Shows where an enemy's cast will land; the base skill shows nothing.
    /// </summary>
    public virtual List<UI_ObjectPoolable> CreateAOEWarning(Vector3 magicStart, Vector3 magicTarget, float time, bool hideOnTime = true)
    {
        return new List<UI_ObjectPoolable>();
    }

    /// <summary>
    /// Moves the warnings made by CreateAOEWarning to a new start and target.
    /// </summary>
    public virtual void UpdateAOEWarning(List<UI_ObjectPoolable> spawned, Vector3 magicStart, Vector3 magicTarget)
    {
    }

    #endregion

    #region Sequence Action

    /// <summary>
    /// A skill with a sequence action can be used again while it runs (e.g. to dismiss summons).
    /// </summary>
    public virtual bool HasSequenceAction => false;

    public virtual Sprite SequenceActionIcon => null;

    protected virtual void OnStartSequenceAction()
    {
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Runs right after the skill is instantiated by the pool, before it is spawned on the network.
    /// </summary>
    public virtual void OnSpawn()
    {
        isStarted = false;
        isDespawned = false;
    }

    /// <summary>
    /// Hands the skill its cast: who casts it from which charm, at which level and charge tier,
    /// from where to where, what it cost and the attack power it scales with.
    /// </summary>
    public void CreateMagic(Charm_Magic charm, ActiveSkillEntity entity, int level, int cost, int chargingTier, UnitAvatar caster, Vector3 castStartPos, Vector3 castTargetPos, float castStartHeight, int mpSkillDamage, float power)
    {
        Charm = charm;
        Entity = entity;
        this.cost = cost;
        this.mpSkillDamage = mpSkillDamage;
        this.power = power;

        Networklevel = level;
        NetworkchargingTier = chargingTier;
        NetworkCaster = caster;
        NetworkcastStartPos = castStartPos;
        NetworkcastTargetPos = castTargetPos;
        NetworkcastStartHeight = castStartHeight;
    }

    /// <summary>
    /// Starts the cast on the server; from the next frame on the skill runs OnServerUpdate.
    /// </summary>
    public void StartMagic()
    {
        if (isStarted || isDespawned)
        {
            return;
        }
        isStarted = true;

        OnStartMagic();
    }

    protected virtual void OnStartMagic()
    {
    }

    protected virtual void Update()
    {
        if (isServer && isStarted && !isDespawned)
        {
            OnServerUpdate();
        }
    }

    protected virtual void OnServerUpdate()
    {
    }

    /// <summary>
    /// Runs once when the skill ends, before it is destroyed.
    /// </summary>
    public virtual void OnDespawn()
    {
    }

    /// <summary>
    /// Ends the skill: OnDespawn runs once and the object is destroyed at the end of the frame (its
    /// NetworkIdentity then leaves the network).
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

    #endregion
}
