/*
 * Gives a chance, per the charm's level, for the owner's fire-element hits to leave a patch of
 * flame ground where the damage landed. The handler is attached to the avatar's attack event when
 * the effect is enabled and detached when it is disabled. BuildKeywords shows the patch size and
 * the per-level chance.
 */
using Mirror;
using UnityEngine;
public class Charm_FireDamageGround : Charm_Basic
{
    /// <summary>
    /// Chance in percent per level index; 1 means about a one percent chance per qualifying hit.
    /// </summary>
    public int[] fireDamagePercent = new int[] { 1, 1, 2, 3 };
    /// <summary>
    /// Patch size passed to CreateFlameGround; the tooltip formats it with "#.#", so 1.5 shows as
    /// "1.5".
    /// </summary>
    public float cell = 1.5f;


    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string percentStr;
        if (showAllLevel == false)
        {
            percentStr = fireDamagePercent.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            string a = fireDamagePercent.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            string b = fireDamagePercent.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            percentStr = a + "→" + b;
        }

        return new[]
        {
        new Loc.KeywordValue("CELL", cell.ToString("#.#")),
        new Loc.KeywordValue("PERCENT", percentStr, GetPositiveColor(virtualLevelOffset)),
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        NetworkAvatar.OnAttackUnit += HandleAttack;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        NetworkAvatar.OnAttackUnit -= HandleAttack;
    }

    private void HandleAttack(UnitAvatar arg1, DamageInstance arg2)
    {
        if (NetworkAvatar.IsDead)
        {
            return;
        }
        // Elemental effect damage is ignored, so damage of that type never rolls for another
        // patch.
        if (arg2.damageType == EDamageType.ElementalEffectDamage)
        {
            return;
        }

        // The float roll uses <=, so an entry of 100 or more always succeeds.
        if (arg2.IsSameElementalType(EDamageElementalType.Fire) && Random.Range(0f, 100f) <= fireDamagePercent.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp))
        {
            if (NetworkAvatar.GetFlameGround())
            {
                NetworkAvatar.GetFlameGround().CreateFlameGround(arg2.damagePoint, cell, 3);
            }
        }
    }
}
