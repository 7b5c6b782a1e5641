/*
 * Raises outgoing damage by a fixed percent while one of the owner's custom stats meets a
 * threshold condition. On enable it hooks both the normal and the leader variant of the
 * before-operation attack event, and it unhooks both on disable. Each handler routes to the same
 * check, which rewrites the damage on the instance the event passes in. BuildKeywords turns the
 * threshold into display text using the stat's divisor and symbol.
 */
using UnityEngine;

public class WeaponAddonCommon_ConditionalStat : WeaponAddon
{
    public enum ECondition
    {
        LOWER_THAN_OR_EQUAL, GREATER_THAN_OR_EQUAL, EQUAL, NOT_EQUAL
    }
    public string sourceStatId = "CRITICAL";
    public int sourceStatValue = 30;
    public ECondition condition = ECondition.LOWER_THAN_OR_EQUAL;
    public int addDamagePercent = 25;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnitBeforeOperation += OnAttackUnitBeforeOperation;
        parent.Networkowner.unitAvatar.OnAttackUnitBeforeOperation_AsLeader += OnAttackUnitBeforeOperation_AsLeader;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnitBeforeOperation -= OnAttackUnitBeforeOperation;
        parent.Networkowner.unitAvatar.OnAttackUnitBeforeOperation_AsLeader -= OnAttackUnitBeforeOperation_AsLeader;
    }

    private void OnAttackUnitBeforeOperation_AsLeader(UnitAvatar avatar1, UnitAvatar avatar2, DamageInstance instance)
    {
        CheckDamage(instance);
    }

    private void OnAttackUnitBeforeOperation(UnitAvatar avatar, DamageInstance instance)
    {
        CheckDamage(instance);
    }

    private void CheckDamage(DamageInstance instance)
    {
        // Skips the bonus when the owner or its avatar is gone, or when the avatar is dead.
        if (parent.Networkowner && parent.Networkowner.unitAvatar && !parent.Networkowner.unitAvatar.IsDead)
        {
            var checkOk = false;
            var statValue = parent.Networkowner.unitAvatar.GetCustomStatUnsafe(sourceStatId);
            if (condition == ECondition.LOWER_THAN_OR_EQUAL)
            {
                checkOk = statValue <= sourceStatValue;
            }
            else if (condition == ECondition.GREATER_THAN_OR_EQUAL)
            {
                checkOk = statValue >= sourceStatValue;
            }
            else if (condition == ECondition.EQUAL)
            {
                checkOk = statValue == sourceStatValue;
            }
            else if (condition == ECondition.NOT_EQUAL)
            {
                checkOk = statValue != sourceStatValue;
            }

            if (checkOk)
                instance.damage = instance.damage * (1f + ((float)addDamagePercent/100f));
        }
    }

    public override Loc.KeywordValue[] BuildKeywords()
    {
        var statusEntity = StatusDatabase.GetStatusEntity(sourceStatId);
        if (statusEntity != null)
        {
            // The stored threshold is divided for display: 35 with a divisor of 10 formats as 3.5
            // under the 0.# pattern, followed by the stat's symbol.
            var numDisplayValueInfo = (float)sourceStatValue / (float)statusEntity.divideForDisplay;
            return new Loc.KeywordValue[] { 
                new Loc.KeywordValue("TARGET", numDisplayValueInfo.ToString("0.#")+statusEntity.symbol),
                new Loc.KeywordValue("ADDDAMAGE", addDamagePercent.ToString()+"%")
                 };
        }

        // An unknown stat id yields no keywords at all rather than a partial list.
        Debug.LogError("Source stat not found: " + sourceStatId);
        return new Loc.KeywordValue[0];
    }
}
