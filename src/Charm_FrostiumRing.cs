/*
 * When the owner's direct or magic attack hits a living unit, deals an extra hit taken from the
 * level table, of elementalType, and then starts a cooldown. OnUpdate runs the cooldown timer,
 * three times faster while the "FAST" arrangement bonus is active. The handler is subscribed on
 * connect rather than on enable, so it checks IsEffectEnabled itself.
 */
using UnityEngine;

public class Charm_FrostiumRing : Charm_Basic, IAttackableCharm
{
    public EDamageElementalType elementalType = EDamageElementalType.Ice;
    public int[] damageByLevel = { 10, 20, 30 };

    public string damageId = "";

    /// <summary>
    /// This 0.33 second cooldown is also the value shown in the TIME keyword.
    /// </summary>
    public Timer cooldownTimer = new Timer(0.33f);
    private bool isInCooldown = false;

    
    private bool enabledFast = false;
    
    protected override void OnUpdate()
    {
        base.OnUpdate();
        if (isInCooldown)
        {
            // With FAST active, the 0.33 second cooldown passes in about 0.11 seconds of real
            // time.
            var rate = enabledFast ? 3f : 1f;
            // Update returning true means the cooldown has elapsed, and extra hits are allowed
            // again.
            if (cooldownTimer.Update(Time.deltaTime * rate))
            {
                isInCooldown = false;
            }
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string damageStr;
        if (!showAllLevel)
        {
            damageStr = damageByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            damageStr = damageByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
                        damageByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp);
        }

        return new[]
        {
            new Loc.KeywordValue("ELEMENTAL", $"<tag={elementalType}Damage>"),
            new Loc.KeywordValue("DAMAGE", damageStr, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("TIME", cooldownTimer.time.ToString("0.##")),
        };
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        NetworkAvatar.OnAttackUnit += HandleAttackUnit;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        NetworkAvatar.OnAttackUnit -= HandleAttackUnit;
    }

    private void HandleAttackUnit(UnitAvatar target, DamageInstance damageInstance)
    {
        if (NetworkAvatar.IsDead)
            return;
        if (!IsEffectEnabled)
            return;
        
        if (isInCooldown)
            return;
        
        
        // Hits of any other kind are ignored and do not start the cooldown.
        if (damageInstance.fromType == EDamageFromType.DirectAttack || damageInstance.fromType == EDamageFromType.Magic)
        {
            if (!target.IsDead)
            {
                // The cooldown starts only when an extra hit is actually dealt.
                isInCooldown = true;
                
                var damageBase = CalculateDamage(this);
                var damageIns = DamageInstance.GetDamage(NetworkAvatar, damageId, target.transform.position,
                    0xFFFFFFFF, damageBase, EDamageType.Slice);
                // The hit takes the charm's configured element instead of whatever the default
                // damage instance carries.
                damageIns.elementalType = elementalType;

                target.ApplyDamage(damageIns);
            }
        }
    }

    /// <summary>
    /// Returns the level's table value; for example, index 1 gives 20.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        return damageByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
    }

    protected override void OnApplyArrangementBonus(string activeBonusID)
    {
        base.OnApplyArrangementBonus(activeBonusID);
        if (activeBonusID == "FAST")
        {
            enabledFast = true;
        }
    }

    protected override void OnRemoveArrangementBonus(string activeBonusID)
    {
        base.OnRemoveArrangementBonus(activeBonusID);
        if (activeBonusID == "FAST")
        {
            enabledFast = false;
        }
    }

    public override bool Weaved() => true;
    
}
