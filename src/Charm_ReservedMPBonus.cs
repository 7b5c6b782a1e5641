/*
 * While enabled, raises the owner's reserved mana by mpReserve and adds the current level's
 * MagicDamageBonus; disabling takes both away. A level change swaps the old level's bonus for the
 * new one, so the bonus the stat holds always matches the level.
 */
using UnityEngine;
using FMODUnity;
using Mirror;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

public class Charm_ReservedMPBonus : Charm_Basic
{
    public int[] damageByLevel = new int[] { 5, 12, 20 };
    public int mpReserve = 20;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string s;

        if (!showAllLevel)
        {
            s = damageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            s = damageByLevel.SafeRandomAccess(0) + "→" + damageByLevel.SafeRandomAccess(maxLevel);
        }

        // RES is shown without the level color, because mpReserve does not change with level.
        return new Loc.KeywordValue[] { new Loc.KeywordValue("RES", mpReserve.ToString()), new Loc.KeywordValue("PERCENT", s, GetPositiveColor(virtualLevelOffset)) };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        // The reserve is added to the current value rather than set, so it stacks with other
        // sources of reserved mana.
        NetworkAvatar.NetworkreservedMp = NetworkAvatar.reservedMp + mpReserve;
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, damageByLevel.SafeRandomAccess(CurrentLevelToIdx()));
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        NetworkAvatar.NetworkreservedMp = NetworkAvatar.reservedMp - mpReserve;
        // The level read at disable time matches what was added, because OnUpdatedLevel moves the
        // bonus whenever the level changes.
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -damageByLevel.SafeRandomAccess(CurrentLevelToIdx()));
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        // Example: going from level index 0 to 1 removes 5 and adds 12, for a net bonus of 12.
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -damageByLevel.SafeRandomAccess(LevelToIdx(oldLevel)));
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, damageByLevel.SafeRandomAccess(LevelToIdx(newLevel)));
    }
}
