/*
 * Raises ice damage against targets carrying a FROSTBITE debuff by a level-based percent. The same
 * check runs for the owner's own attacks and for attacks made as leader on behalf of a follower,
 * through two avatar events. Both events are hooked on connect and unhooked on disconnect. Because
 * the hooks stay attached for the whole connection, each handler checks IsEffectEnabled itself.
 */
using Mirror;
using UnityEngine;

public class Charm_WarmGlove : Charm_Basic
{
    /// <summary>
    /// Percent added to the damage at each level index, e.g. 20 at index 1.
    /// </summary>
    public int[] damageBonusByLevel = { 10, 20, 30 };

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string statusStr;
        if (!showAllLevel)
            statusStr = damageBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString() + "%";
        else
            statusStr = damageBonusByLevel.SafeRandomAccess(0).ToString() + "%→" + damageBonusByLevel.SafeRandomAccess(maxLevel).ToString() + "%";

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("DAMAGEBONUS", statusStr, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        NetworkAvatar.OnAttackUnitBeforeOperation_AsLeader += OnAttackUnitBeforeOperation_AsLeader;
        NetworkAvatar.OnAttackUnitBeforeOperation += OnAttackUnitBeforeOperation;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();

        NetworkAvatar.OnAttackUnitBeforeOperation_AsLeader -= OnAttackUnitBeforeOperation_AsLeader;
        NetworkAvatar.OnAttackUnitBeforeOperation -= OnAttackUnitBeforeOperation;
    }

    /// <summary>
    /// Runs for a follower's attack with the owner as leader; only the target and the damage are
    /// read, not the follower.
    /// </summary>
    private void OnAttackUnitBeforeOperation_AsLeader(UnitAvatar follower, UnitAvatar target, DamageInstance damageInstance)
    {
        if (NetworkAvatar.IsDead)
            return;

        if (!IsEffectEnabled)
            return;

        if(damageInstance.IsSameElementalType(EDamageElementalType.Ice))
        {
            bool hasFrostbite = false;
            // Null entries in the debuff list are skipped, and the scan stops at the first
            // FROSTBITE.
            foreach (var buff in target.Debuffs)
            {
                if (buff && buff.CompareID("FROSTBITE"))
                {
                    hasFrostbite = true;
                    break;
                }
            }

            if (hasFrostbite)
                damageInstance.damage += damageInstance.damage * damageBonusByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100.0f;
        }
    }

    /// <summary>
    /// Same rule as the leader handler, applied to the owner's own attacks.
    /// </summary>
    private void OnAttackUnitBeforeOperation(UnitAvatar target, DamageInstance damageInstance)
    {
        if (NetworkAvatar.IsDead)
            return;

        if (!IsEffectEnabled)
            return;

        if (damageInstance.IsSameElementalType(EDamageElementalType.Ice))
        {
            bool hasFrostbite = false;
            foreach (var buff in target.Debuffs)
            {
                if (buff && buff.CompareID("FROSTBITE"))
                {
                    hasFrostbite = true;
                    break;
                }
            }

            if (hasFrostbite)
                damageInstance.damage += damageInstance.damage * damageBonusByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100.0f;
        }
    }
}
