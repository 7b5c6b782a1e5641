/*
 * Applies buffPrefab to the owner when a guard succeeds, including guards made by sub-shields. The
 * buff amount is taken from basicAttackDamageByLevel at the current level. On enable it subscribes
 * to the avatar's guard event and to every existing sub-shield. Shields added or removed later are
 * tracked through the add and remove sub-shield events, and disabling undoes each subscription.
 * With onOnlyPerfectGuard set, only perfect avatar guards count, and sub-shield guards then never
 * do, because they are passed on as not perfect.
 */
using UnityEngine;

public class Charm_AddBuffFromBlocking : Charm_Basic
{
    public bool onOnlyPerfectGuard; 
    public CharacterBuff buffPrefab;
    public int[] basicAttackDamageByLevel = new[] { 10, 20, 30, 40 };

    public GameObject activateFxPrefab;
    public GameObject inactivateFxPrefab;

    public FMODUnity.StudioEventEmitter activateSoundEvent;
    public FMODUnity.StudioEventEmitter inactivateSoundEvent;
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string damageString;
        
        // The "+0;-#" format always shows a sign, so 20 becomes "+20"; with showAllLevel set, the
        // text is a first-to-max range instead.
        if (!showAllLevel)
            damageString = basicAttackDamageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        else
            damageString = $"{basicAttackDamageByLevel.SafeRandomAccess(0).ToString("+0;-#")}→{basicAttackDamageByLevel.SafeRandomAccess(maxLevel)}";
        
        return new Loc.KeywordValue[] {
            new(Loc.Key.TIME, buffPrefab.defaultDuration.ToString("0.#")),
            new(Loc.Key.BASIC_ATTACK_DAMAGE, damageString, GetPositiveColor(virtualLevelOffset)),
        };
    }

    private void OnGuardSucceeded(DamageInstance damage, bool perfectGuard)
    {
        if (onOnlyPerfectGuard && !perfectGuard)
            return;
        
        // With the default table, level index 2 passes 30 to ApplyBuff as the buff's value.
        NetworkAvatar.ApplyBuff(buffPrefab, basicAttackDamageByLevel.SafeRandomAccess(CurrentLevelToIdx()));
    }
    
    private void OnGuardSucceeded_SubShield(DamageInstance damage, UnitSubShield shield)
    {
        // Sub-shield blocks are always treated as non-perfect guards.
        OnGuardSucceeded(damage, false);
    }
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        
        NetworkAvatar.OnGuardSucceeded += OnGuardSucceeded;
        NetworkAvatar.OnAddSubShield += OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield += OnRemoveSubShield;

        // Shields that exist before enabling never raise OnAddSubShield, so they are subscribed
        // here directly.
        foreach (var shield in NetworkAvatar.subShieldList)
            shield.OnGuardSucceeded += OnGuardSucceeded_SubShield;
    }
    
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        
        NetworkAvatar.OnGuardSucceeded -= OnGuardSucceeded;
        NetworkAvatar.OnAddSubShield -= OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield -= OnRemoveSubShield;
        
        foreach (var shield in NetworkAvatar.subShieldList)
            shield.OnGuardSucceeded -= OnGuardSucceeded_SubShield;
    }
    
    private void OnAddSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded += OnGuardSucceeded_SubShield;
    }
    
    private void OnRemoveSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded -= OnGuardSucceeded_SubShield;
    }
}
