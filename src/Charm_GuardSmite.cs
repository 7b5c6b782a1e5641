/*
 * Turns a successful guard into a one-shot weapon damage buff. A guard by the avatar or by any
 * sub-shield calls ApplyGuardSmite, which adds the level's WeaponDamageBonus, plays the create
 * sound, attaches an effect to the avatar and opens a HUD entry. The buff ends through
 * DisableGuardSmite on the next OnAttackUnit, when the 2.5 s timer runs out in OnUpdate, or when
 * the charm is disabled. Only one smite can be active at a time.
 */
using FMODUnity;
using UnityEngine;

public class Charm_GuardSmite : Charm_Basic
{
    /// <summary>
    /// Holds the exact amount that was added, so removal subtracts the same value even if the level
    /// changes while the smite is active.
    /// </summary>
    int added = 0;
    bool isGuardSmiteActivated = false;

    public GameObject smiteFxPrefab;
    public GameObject hitFxPrefab;
    SpriteFx fxInstance;

    public UI_EffectHUD_Basic smiteStateHUDPrefab;

    public StudioEventEmitter smiteCreateSoundEvent;
    public StudioEventEmitter smiteAttackSoundEvent;

    public int[] damageBonusByLevel = new int[] { };

    /// <summary>
    /// Restarted when a smite is armed. OnUpdate ends the smite once Update reports that the time
    /// has passed.
    /// </summary>
    Timer guardSmiteTimer = new Timer(2.5f);
    [Header("smiteState HUD")]
    public string smiteStateHUD_ID;

    protected override void OnUpdate()
    {
        base.OnUpdate();

        if(isGuardSmiteActivated && guardSmiteTimer.Update(Time.deltaTime))
        {
            DisableGuardSmite();
        }
    }

    /// <summary>
    /// Shows the raw integer bonus. With showAllLevel it shows the first entry and the maxLevel
    /// entry joined by an arrow.
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueFormat;
        if (!showAllLevel)
            valueFormat = damageBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        else
            valueFormat = damageBonusByLevel.SafeRandomAccess(0).ToString() + "→" + damageBonusByLevel.SafeRandomAccess(maxLevel).ToString();
        return new Loc.KeywordValue[]
        {
                new Loc.KeywordValue("DAMAGE", valueFormat,GetPositiveColor(virtualLevelOffset)),
        };
    }
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnAttackUnit += OnAttackTarget;
        NetworkAvatar.OnGuardSucceeded += ApplyGuardSmite;
        NetworkAvatar.OnAddSubShield += OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield += OnRemoveSubShield;

        foreach (var shield in NetworkAvatar.subShieldList)
        {
            shield.OnGuardSucceeded += ApplyGuardSmite_SubShield;
        }
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        // Removes any active bonus, effect and HUD before unhooking, so disabling never leaves the
        // stat raised.
        DisableGuardSmite();
        NetworkAvatar.OnAttackUnit -= OnAttackTarget;
        NetworkAvatar.OnGuardSucceeded -= ApplyGuardSmite;
        NetworkAvatar.OnAddSubShield -= OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield -= OnRemoveSubShield;

        foreach (var shield in NetworkAvatar.subShieldList)
        {
            shield.OnGuardSucceeded -= ApplyGuardSmite_SubShield;
        }
    }

    private void ApplyGuardSmite(DamageInstance damage, bool perfectGuard)
    {
        // A guard while a smite is active does nothing, so the bonus never stacks and the timer is
        // not extended.
        if (isGuardSmiteActivated == true)
            return;

        isGuardSmiteActivated = true;
        guardSmiteTimer.SetTimer(0);

        int levelIdx = CurrentLevelToIdx();

        // Indexes the array directly, so damageBonusByLevel needs an entry for every level index.
        added = damageBonusByLevel[levelIdx];
        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, added);

        if (smiteCreateSoundEvent)
            smiteCreateSoundEvent.Play();

        // Clears any leftover effect before spawning a new one, so only one effect instance
        // follows the avatar.
        if (fxInstance)
            fxInstance.Despawn();

        fxInstance = SpriteFx.Pool.Spawn(smiteFxPrefab, NetworkAvatar.transform.position, null);

        fxInstance.SetParent(NetworkAvatar.transform);

        // The HUD key uses the same suffix that DisableGuardSmite passes to DestroyEffectHUD.
        if (smiteStateHUD_ID != null)
            NetworkAvatar.CreateEffectHUD(smiteStateHUD_ID, GetCharmHUDID() + "_SmiteState");
    }
    private void ApplyGuardSmite_SubShield(DamageInstance damage, UnitSubShield subShield)
    {
        // Sub-shield guards never count as perfect guards.
        ApplyGuardSmite(damage, false);
    }
    private void DisableGuardSmite()
    {
        // Returns early when no smite is active, so repeated calls never subtract the bonus twice.
        if (isGuardSmiteActivated == false)
            return;

        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, -added);
        added = 0;

        isGuardSmiteActivated = false;

        if (fxInstance)
        {
            fxInstance.Despawn();
            fxInstance = null;
        }
        NetworkAvatar.DestroyEffectHUD(GetCharmHUDID() + "_SmiteState");
    }
    /// <summary>
    /// The first hit on any unit uses up the smite. Sound and hit effect play only if a smite was
    /// active, and the disable call does nothing otherwise.
    /// </summary>
    private void OnAttackTarget(UnitAvatar target, DamageInstance damage)
    {
        if (isGuardSmiteActivated == true)
        {
            if (smiteAttackSoundEvent)
                smiteAttackSoundEvent.Play();

            if (hitFxPrefab)
            {
                var spawned=SpriteFx.Pool.Spawn(hitFxPrefab, target.transform.position, null);
                spawned.SetBodyYPos(0.4f); 
            }
        }

        DisableGuardSmite();
    }
    private void OnAddSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded += ApplyGuardSmite_SubShield;
    }
    private void OnRemoveSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded -= ApplyGuardSmite_SubShield;
    }
}
