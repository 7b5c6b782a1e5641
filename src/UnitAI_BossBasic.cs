using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// Base of the boss AIs. Searching, pathing and speech come from UnitAI_NewBasic; this adds what a
/// boss fight needs on top: the entrance and its skip, the hard pattern flag, the phase change and
/// the dramatic death that BossSpawner drives.
///
/// Dramatic death: once BossSpawner has called ActivateDramaticDie, a hit that would take the boss
/// to 0 hp instead holds it at DeadlyStateHp, invulnerable, untargetable and frozen (the deadly
/// state). OnDeadlyState and BeginDramaticDie then let each boss play its own death; it ends with
/// DieTruly (the unit really dies) and DramaticDieCompleted (the spawner hands out the rewards).
/// </summary>
public class UnitAI_BossBasic : UnitAI_NewBasic
{
    /// <summary>
    /// Hit levels passed to UnitAvatar.StartHitFeedback; NONE starts no flinch at all.
    /// </summary>
    public static class FeedbackType
    {
        public const int NONE = 0;
    }

    [Header("Boss")]
    [SyncVar]
    public bool hardPatternActivated;

    public bool NetworkhardPatternActivated
    {
        get => hardPatternActivated;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref hardPatternActivated, 64uL, null);
    }

    /// <summary>
    /// Raised once when the boss dies for good, by DieTruly or by a plain death when no dramatic
    /// death was activated.
    /// </summary>
    public event Action onFinalDeath;

    /// <summary>
    /// The arena of the fight, given by BossSpawner with ActivateDramaticDie.
    /// </summary>
    public BossEnvironment Environment { get; private set; }

    /// <summary>
    /// The hp the boss is held at while its dramatic death plays.
    /// </summary>
    protected virtual float DeadlyStateHp => 1f;

    public bool IsDramaticDieActivated { get; private set; }

    /// <summary>
    /// True from the deadly state on, and once the boss has died for good by any way; a boss
    /// counts as beaten when this is set.
    /// </summary>
    public bool IsDramaticDying { get; private set; }
    public bool IsPhaseChanging { get; private set; }

    /// <summary>
    /// True while the boss has lost a life: during its dramatic death or a phase change. Its
    /// summons hold their attacks meanwhile.
    /// </summary>
    public bool IsLifeDecreased => IsDramaticDying || IsPhaseChanging;

    protected UI_BossHPBar hpBar;

    private Action beginDramaticDie;
    private Action endDramaticDie;
    private Action beginPhaseChange;
    private Action endPhaseChange;
    private bool dramaticDieCompleted;
    private bool finalDeathRaised;
    private bool heldInDeadlyState;
    private DamageInstance deadlyDamage;

    protected override void Awake()
    {
        base.Awake();

        Avatar.OnDamagedServerside += OnBossDamagedServerside;
        Avatar.OnDie += OnBossDie;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        Avatar.OnDamagedServerside -= OnBossDamagedServerside;
        Avatar.OnDie -= OnBossDie;
    }

    private void OnBossDamagedServerside(DamageInstance damage)
    {
        // Runs after the hp is lowered and before the unit checks for its death, so holding the
        // hp above zero here keeps the boss alive.
        CheckDeadlyDamage(damage);
    }

    private void OnBossDie(DamageInstance diedFrom)
    {
        if (finalDeathRaised)
        {
            return;
        }

        finalDeathRaised = true;
        IsDramaticDying = true;
        onFinalDeath?.Invoke();
    }

    #region Battle

    /// <summary>
    /// The entrance, run by BossSpawner on the server before the fight; the boss is invulnerable
    /// and its AI off until it ends. A boss without one starts at once.
    /// </summary>
    public virtual IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield break;
    }

    /// <summary>
    /// Called when the players vote to skip the entrance: the boss stops where it is.
    /// </summary>
    public virtual void SkipEnterAction(UnitAvatar challenger)
    {
        Avatar.Stop();
    }

    /// <summary>
    /// Called on the server when the fight begins, after the entrance or its skip.
    /// </summary>
    public virtual void OnBattleStartServer()
    {
        // The boss looks for its first target at once instead of waiting for the next search.
        SearchTarget(changeTargetType);
    }

    /// <summary>
    /// Called on each client when the boss HP bar opens.
    /// </summary>
    public virtual void SetHpBar(UI_BossHPBar hpBar)
    {
        this.hpBar = hpBar;
    }

    #endregion

    #region Phase Change

    public virtual void ActivatePhaseChange(Action beginPhaseChange, Action endPhaseChange)
    {
        this.beginPhaseChange = beginPhaseChange;
        this.endPhaseChange = endPhaseChange;
    }

    /// <summary>
    /// Starts a phase change: the spawner opens its letterbox and lets the players vote to skip.
    /// </summary>
    [Server]
    protected void BeginPhaseChange()
    {
        if (IsPhaseChanging)
        {
            return;
        }

        IsPhaseChanging = true;
        CancelAction();
        beginPhaseChange?.Invoke();
    }

    [Server]
    protected void EndPhaseChange()
    {
        if (!IsPhaseChanging)
        {
            return;
        }

        IsPhaseChanging = false;
        endPhaseChange?.Invoke();
    }

    /// <summary>
    /// Called when the players vote to skip the phase change; the spawner closes its letterbox
    /// itself, so only the boss's own state is ended here.
    /// </summary>
    public virtual void SkipPhaseChange()
    {
        IsPhaseChanging = false;
    }

    #endregion

    #region Dramatic Die

    /// <summary>
    /// Arms the dramatic death: from now on lethal damage puts the boss in its deadly state.
    /// </summary>
    public virtual void ActivateDramaticDie(BossEnvironment environment, Action beginDramaticDie, Action endDramaticDie)
    {
        Environment = environment;
        this.beginDramaticDie = beginDramaticDie;
        this.endDramaticDie = endDramaticDie;
        IsDramaticDieActivated = true;
    }

    /// <summary>
    /// Checks each hit on the server for lethal damage.
    /// </summary>
    protected virtual void CheckDeadlyDamage(DamageInstance damage)
    {
        // Without a dramatic death, or once it runs, the unit dies on its own as usual.
        if (!IsDramaticDieActivated || IsDramaticDying)
        {
            return;
        }

        if (Avatar.hp > 0f)
        {
            return;
        }

        deadlyDamage = damage;
        IsDramaticDying = true;

        Avatar.hp = DeadlyStateHp;
        Avatar.StartInvulnerable();
        heldInDeadlyState = true;
        Avatar.canBeTarget--;
        Avatar.CanMove = false;
        Avatar.Stop();
        CancelAction();

        OnDeadlyState(damage);

        beginDramaticDie?.Invoke();
        BeginDramaticDie();

        // A boss without a death scene of its own falls at once.
        if (!HasOwnDramaticDie)
        {
            DieTruly();
            DramaticDieCompleted();
        }
    }

    /// <summary>
    /// True when the boss's class plays its own dramatic death (it overrides BeginDramaticDie) and
    /// so ends it itself with DieTruly and DramaticDieCompleted.
    /// </summary>
    private bool HasOwnDramaticDie
    {
        get
        {
            MethodInfo method = GetType().GetMethod(nameof(BeginDramaticDie), BindingFlags.Instance | BindingFlags.NonPublic);
            return method != null && method.DeclaringType != typeof(UnitAI_BossBasic);
        }
    }

    /// <summary>
    /// The boss has just been held at DeadlyStateHp.
    /// </summary>
    protected virtual void OnDeadlyState(DamageInstance damage)
    {
        if (IsSpeaking())
        {
            DestroyCurrentSpeechBubble();
        }
    }

    /// <summary>
    /// The dramatic death starts, right after the spawner has opened its letterbox.
    /// </summary>
    protected virtual void BeginDramaticDie()
    {
        Avatar.Stop();
    }

    /// <summary>
    /// Called when the players vote to skip the dramatic death: the boss dies at once.
    /// </summary>
    public virtual void SkipDramaticDie()
    {
        DieTruly();
        DramaticDieCompleted();
    }

    /// <summary>
    /// Ends the dramatic death: the spawner closes the fight and hands out the rewards. Only the
    /// first call counts.
    /// </summary>
    protected void DramaticDieCompleted()
    {
        if (dramaticDieCompleted)
        {
            return;
        }

        dramaticDieCompleted = true;
        IsDramaticDying = true;
        endDramaticDie?.Invoke();
    }

    /// <summary>
    /// Lets the held boss die for real, with the lethal hit as the cause of death.
    /// </summary>
    protected void DieTruly()
    {
        if (!isServer || Avatar.IsDead)
        {
            return;
        }

        // Undoes the invulnerability of the deadly state, so the counter stays balanced.
        if (heldInDeadlyState)
        {
            heldInDeadlyState = false;
            Avatar.StopInvulnerable();
        }

        Avatar.Die(5, deadlyDamage);
    }

    #endregion

    public override bool Weaved()
    {
        return true;
    }
}
