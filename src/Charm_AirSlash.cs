/*
 * Fires elemental slash bullets from the swing point toward the aimed position when the linked
 * ChargingCharm fires; basic attack swings start the charging. When FROSTRELICFLAME is above 0 the
 * slash is fire, otherwise ice, and that choice sets both the prefabs and the damage stat used.
 * Damage is defaultDamage plus the element stat times the level percentage. GetDamage further
 * scales that result by the FROSTRELICDAMAGE and AIRSLASHDAMAGE percentages. OnConnected hands the
 * avatar to the charging charm, and enabling turns that charm on and listens for its OnFire and
 * for swings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Charm_AirSlash : Charm_Basic, IAttackableCharm
{
    public NewWeaponFireData_Bullet fireData;
    public string damageId = nameof(Charm_AirSlash);
    public float defaultDamage = 25f;
    public float[] damagePercentByLevel = new[] { 50f, 80f, 120f, 170f, 230f, 300f, 400f };

    [Header("Ice")]
    public GameObject bulletPrefab;
    public GameObject bulletPrefab_Small;

    [Header("Flame")]
    public GameObject bulletPrefab_Flame;
    public GameObject bulletPrefab_Flame_Small;

    public ChargingCharm chargingCharm;
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string damageString;
        
        if (!showAllLevel)
            damageString = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#");
        else
            damageString = $"{damagePercentByLevel.SafeRandomAccess(0).ToString("#.#")}→{damagePercentByLevel.SafeRandomAccess(maxLevel)}";

        // With an avatar, the tooltip uses the live element, charge time and damage; for example,
        // a fire stat of 40 at 80% gives 25 + 32 = 57. Without one, it falls back to ice and the
        // default charge time.
        if (avatar && !ignoreAvatarStatus)
        {
            var isFlame = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
            var mpAmount = avatar.GetCustomStat(isFlame ? ECustomStat.FireDamage : ECustomStat.IceDamage);
            var damage = defaultDamage + mpAmount * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)) / 100f);
            
            return new Loc.KeywordValue[]
            {
                new(Loc.Key.ELEMENTAL, isFlame ? "<tag=Elemental_Fire>" : "<tag=Elemental_Ice>"),
                new(Loc.Key.ELEMENTALDAMAGE, isFlame ? "<tag=FireDamage>" : "<tag=IceDamage>"),
                new(Loc.Key.TIME, chargingCharm.GetChargeTimer().ToString("0.#")),
                new(Loc.Key.DEFAULT_DMG, defaultDamage.ToString("#.#")),
                new(Loc.Key.ICE_DMG, damageString, GetPositiveColor(virtualLevelOffset)),
                new(Loc.Key.DAMAGE, damage.ToString("#"), GetPositiveColor(virtualLevelOffset)),
            };
        }
        
        return new Loc.KeywordValue[]
        {
            new(Loc.Key.ELEMENTAL, "<tag=Elemental_Ice>"),
            new(Loc.Key.ELEMENTALDAMAGE, "<tag=IceDamage>"),
            new(Loc.Key.TIME, chargingCharm.defaultChargeTimer.ToString("0.#")),
            new(Loc.Key.DEFAULT_DMG, defaultDamage.ToString("#.#")),
            new(Loc.Key.ICE_DMG, damageString, GetPositiveColor(virtualLevelOffset)),
            new(Loc.Key.DAMAGE, defaultDamage.ToString("#"), GetPositiveColor(virtualLevelOffset)),
        };
    }
    
    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        
        chargingCharm.SetAvatar(NetworkAvatar);
    }
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        chargingCharm.EnableEffect();
        chargingCharm.OnFire += AirSlash;

        WeaponController.OnBaisAttackSwing += HandleSwing;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        
        chargingCharm.DisableEffect();
        chargingCharm.OnFire -= AirSlash;

        WeaponController.OnBaisAttackSwing -= HandleSwing;
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        // The charge time is recalculated only on the server.
        if (isServer)
        {
            chargingCharm.UpdateChargeTime();
        }
    }

    private void HandleSwing(int swingId)
    {
        // A swing starts charging only while the charging charm reports itself available.
        if (!chargingCharm.isAvailable)
            return;
        
        chargingCharm.ActivateChargingCharm();
    }

    private void AirSlash(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        StartCoroutine(AirSlashCoroutine(fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, canRetrigger, parameter));
    }

    public float GetDamage(UnitAvatar avatar)
    {
        var isFlame = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
        var mpAmount = avatar.GetCustomStat(isFlame ? ECustomStat.FireDamage : ECustomStat.IceDamage);
        // Example: 57 base damage with FROSTRELICDAMAGE 10 becomes 62.7, and then AIRSLASHDAMAGE
        // 20 makes it 75.24.
        var damage = defaultDamage + mpAmount * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
        var frostDamage = damage + damage * avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100f;
        return frostDamage + frostDamage * avatar.GetCustomStatUnsafe("AIRSLASHDAMAGE") / 100f;
    }

    private IEnumerator AirSlashCoroutine(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        for (int i = 0; i < fireCount; i++)
        {
            // Position and aim are read again for every shot, so later shots follow the player's
            // current aim.
            var pos = WeaponController.shoulder.swingPoint.position;
            var dir = WeaponController.aimedPositionClientside - NetworkAvatar.transform.position;
            var isFlame = NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

            var damage = CalculateDamage(this);
            
            // The multipliers are applied before the flat bonus: 60 × 1.5 × 1.2 = 108, and then +
            // 20 gives 128.
            damage *= damageMultiplier;
            damage *= mpBonus;
            damage += mpDamage_MaxMP;
            
            var prefab = isFlame ? bulletPrefab_Flame : bulletPrefab;
            // A positive AIRSLASHMINI switches to the small prefab of the same element.
            if (NetworkAvatar.GetCustomStatUnsafe("AIRSLASHMINI") > 0)
                prefab = isFlame ? bulletPrefab_Flame_Small : bulletPrefab_Small;

            var bullet = Bullet.Pool.Spawn(prefab, 
                pos,
                true,
                EDamageFromType.None,
                damageId,
                damage, 
                25, 2f, NetworkAvatar, 
                NetworkAvatar.GetHostileFactionLayers(), 
                WeaponController.shoulder.Position.y, pos, pos + (Vector3)dir,
                elementalType: isFlame? EDamageElementalType.Fire : EDamageElementalType.Ice);
            
            bullet.swingId = "FROSTRELIC";
            // Shots are 0.25 seconds apart, so three shots take about 0.75 seconds in all.
            yield return new WaitForSeconds(0.25f);
        }

        // The retrigger waits until every shot is out, then yields to the charging charm's
        // coroutine using the same multiplier.
        if (canRetrigger)
            yield return chargingCharm.CalculateRetriggerCoroutine(damageMultiplier);
    }
}
