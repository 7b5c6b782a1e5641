/*
 * Describes a per-level damage value for tooltips and tracks which weapon the charm is attached
 * to. Each weapon activation clears the tracked weapon and then records the new one if it is
 * non-null. Disabling the effect clears it.
 */
using Mirror;

public class Charm_SwordDamage : Charm_Basic
{
    public int[] damageByLevel = new int[0];

    WeaponSimple applied;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value;
        if (showAllLevel == false)
        {
            // The single-level form is a signed value such as "+5". The all-levels form joins the
            // signed first entry to the unsigned entry read at maxLevel, such as "+5→15".
            value = damageByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#");
        }
        else
        {
            value = damageByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#") + "→" + damageByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        return new Loc.KeywordValue[1]
        {
        new Loc.KeywordValue("DAMAGE", value, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        Remove();
    }

    protected override void OnWeaponActivated(WeaponSimple weapon)
    {
        base.OnWeaponActivated(weapon);
        Remove();
        Apply(weapon);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        if(applied)
        {
            int oldIdx = LevelToIdx(oldLevel);
            int newIdx = LevelToIdx(newLevel);
        }
    }

    void Apply(WeaponSimple weapon)
    {
        if (!weapon)
        {
            return;
        }

        // A weapon is recorded only when none is tracked. OnWeaponActivated calls Remove first, so
        // the new weapon replaces the old.
        if (!applied)
        {
            applied = weapon;
            int lvIdx = CurrentLevelToIdx();
        }

    }

    void Remove()
    {
        if (applied)
        {
            int lvIdx = CurrentLevelToIdx();
            applied = null;
        }

    }
}
