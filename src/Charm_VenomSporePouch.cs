/*
 * Reflects damage onto a unit whose attack the owner parries, for as long as the charm's effect is
 * enabled. The handler is attached to the avatar's OnParry event on enable and detached on
 * disable. On a parry it builds a projectile damage instance with a custom color and applies it to
 * the attacker. GetDamage gives a flat amount plus a level-scaled share of the owner's strongest
 * damage stat.
 */
using Mirror;
using UnityEngine;

public class Charm_VenomSporePouch : Charm_Basic,IAttackableCharm
{
    [Header("Venom")]
    public int defaultDamageReflect = 20;
    public int[] statPercentByLevel = { 30, 60, 90, 120, 150 };
    public string damageId = "Charm_VenomSporePouch";
    public Color color = new Color(0.627f, 0.271f, 0.792f, 1f);

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string statusStr;
        if (!showAllLevel)
            statusStr = statPercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString() + "%";
        else
            statusStr = statPercentByLevel.SafeRandomAccess(0).ToString() + "→" + statPercentByLevel.SafeRandomAccess(maxLevel).ToString() + "%";

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageReflect.ToString()),
            new Loc.KeywordValue("HIGHEST_STAT", statusStr, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        NetworkAvatar.OnParry += OnParry;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        NetworkAvatar.OnParry -= OnParry;
    }

    private void OnParry(DamageInstance damage)
    {
        // Parries with no damage or origin, or while the owner is missing or dead, reflect
        // nothing; only origins that are a UnitAvatar are hit.
        if (damage == null || damage.origin == null)
            return;

        if (NetworkAvatar == null || NetworkAvatar.IsDead)
            return;

        if (damage.origin is UnitAvatar avatar)
        {
            // The amount comes from CalculateDamage rather than from GetDamage below.
            float damageAmount = CalculateDamage(this);
            DamageInstance damageInst = DamageInstance.GetDamage(NetworkAvatar, damageId, avatar.transform.position, uint.MaxValue, damageAmount, EDamageType.Projectile, EDamageFromType.None, Vector2.zero, 0, 0);
            damageInst.SetCustomColor(true, color);

            avatar.ApplyDamage(damageInst);
        }
    }

    public float GetDamage(UnitAvatar avatar)
    {
        // Mathf.Max picks the highest of the four damage stats.
        int minDamage = Mathf.Max(
            avatar.GetCustomStat(ECustomStat.PhysicalDamage),
            avatar.GetCustomStat(ECustomStat.FireDamage),
            avatar.GetCustomStat(ECustomStat.IceDamage),
            avatar.GetCustomStat(ECustomStat.LightningDamage)
        );

        // The stat times the percent is an integer product before the float division. Example:
        // highest stat 50 at level index 1 (60%) gives 20 + 3000 / 100 = 50.
        return defaultDamageReflect + (minDamage * statPercentByLevel.SafeRandomAccess(CurrentLevelToIdx())) / 100.0f;
    }
}
