/// <summary>
/// Moves a per-level percentage from the owner's weapon damage bonus into its magic damage bonus.
/// Enabling subtracts the level's value from WeaponDamageBonus and adds it to MagicDamageBonus, and
/// disabling does the reverse. A level change first undoes the old level's swap and then applies
/// the new one; e.g. going from 10 to 20 restores +10 weapon and -10 magic, then applies -20 weapon
/// and +20 magic. bonusByLevel starts empty and is indexed directly in every handler, so it must
/// hold an entry for each level index in use.
/// </summary>
public class Charm_ChangeATKDMGToAPDMG : Charm_Basic
{
    public int[] bonusByLevel = new int[0];

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value;
        if (!showAllLevel)
        {
            value = bonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            value = bonusByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + bonusByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[1]
        {
            new Loc.KeywordValue("PERCENT", value, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        int levelIdx = CurrentLevelToIdx();
        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, -bonusByLevel[levelIdx]);
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, bonusByLevel[levelIdx]);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        int levelIdx = CurrentLevelToIdx();
        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, bonusByLevel[levelIdx]);
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -bonusByLevel[levelIdx]);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        int oldLevelIdx = LevelToIdx(oldLevel);
        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, bonusByLevel[oldLevelIdx]);
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -bonusByLevel[oldLevelIdx]);
        int newLevelIdx = LevelToIdx(newLevel);
        NetworkAvatar.AddCustomStat(ECustomStat.WeaponDamageBonus, -bonusByLevel[newLevelIdx]);
        NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, bonusByLevel[newLevelIdx]);
    }
}
