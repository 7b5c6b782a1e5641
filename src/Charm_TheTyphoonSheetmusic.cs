/*
 * A passive charm that, while enabled, raises a custom stat named DARKCLOUDATKSPEEDBONUS by a
 * per-level amount and adds a lightning hit to each direct attack on a living unit. The stat is
 * added on enable, removed on disable and swapped on level change. Removal reads the current
 * level, so it undoes the amount added for that same level. The attack handler is subscribed on
 * connect and removed on disconnect, and it checks enablement itself.
 */
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

public class Charm_TheTyphoonSheetmusic : Charm_StatusInstance, IAttackableCharm
{
    public int[] cloudAttackSpeedByLevel = new int[] { 25, 50, 100 };
    public int[] damageByLevel = new int[] { 5, 10, 15 };
    public string damageId = "Charm_TheTyphoonSheetmusic";

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value_cloudSpeed;
        if (showAllLevel == false)
        {
            // "0;#" writes values with no sign: 25 shows as "25", and a negative entry shows
            // without its minus sign. The all-levels form joins the first entry to the one read at
            // maxLevel, such as "25→100" when that read lands on the last default entry.
            value_cloudSpeed = cloudAttackSpeedByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("0;#");
        }
        else
        {
            value_cloudSpeed = cloudAttackSpeedByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("0;#") + "→" + cloudAttackSpeedByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        string value_thunder;
        if (showAllLevel == false)
        {
            value_thunder = damageByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("0;#");
        }
        else
        {
            value_thunder = damageByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("0;#") + "→" + damageByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        return new Loc.KeywordValue[2]
        {
        new Loc.KeywordValue("PERCENT", value_cloudSpeed, GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("DAMAGE",value_thunder,GetPositiveColor(virtualLevelOffset))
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

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        int lvIdx = CurrentLevelToIdx();
        NetworkAvatar.AddCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS", cloudAttackSpeedByLevel.SafeRandomAccess<int>(lvIdx, ArrayExtensions.ERandomAccessType.Clamp));
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        int lvIdx = CurrentLevelToIdx();
        NetworkAvatar.AddCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS", -cloudAttackSpeedByLevel.SafeRandomAccess<int>(lvIdx, ArrayExtensions.ERandomAccessType.Clamp));
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        int oldIdx = LevelToIdx(oldLevel);
        // The old level's amount is subtracted before the new one is added. Going from index 0 to
        // 1 subtracts 25 and adds 50, a net gain of 25.
        NetworkAvatar.AddCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS", -cloudAttackSpeedByLevel.SafeRandomAccess<int>(oldIdx, ArrayExtensions.ERandomAccessType.Clamp));
        int lvIdx = LevelToIdx(newLevel);
        NetworkAvatar.AddCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS", cloudAttackSpeedByLevel.SafeRandomAccess<int>(lvIdx, ArrayExtensions.ERandomAccessType.Clamp));
    }

    void HandleAttackUnit(UnitAvatar target, DamageInstance damageInstance)
    {
        // The handler stays subscribed for the whole connection, so these checks stop hits from a
        // dead owner or a disabled charm.
        if (NetworkAvatar.IsDead)
        {
            return;
        }

        if (!IsEffectEnabled)
        {
            return;
        }

        if (damageInstance.fromType == EDamageFromType.DirectAttack && !target.IsDead)
        {
            float damage = Charm_Basic.CalculateDamage(this);
            // The extra hit is tagged EDamageFromType.None, so this handler's DirectAttack test
            // does not match it and it does not chain into more hits.
            DamageInstance chargedatk = DamageInstance.GetDamage(NetworkAvatar, damageId, target.transform.position, uint.MaxValue, damage, EDamageType.Slice, EDamageFromType.None, Vector2.zero);
            chargedatk.elementalType = EDamageElementalType.Lightning;
            target.ApplyDamage(chargedatk);
        }
    }

    public float GetDamage(UnitAvatar avatar)
    {
        // Supplies the current level's damage entry, such as 10 at index 1, for IAttackableCharm.
        return damageByLevel.SafeRandomAccess<int>(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
    }
}
