/*
 * Reacts when the owner lands a critical or execution direct attack that carries no damage object.
 * It spawns a spread of needle bullets at the target. The bullet count grows with critical damage
 * rate, and each bullet's damage is scaled from the owner's physical damage and three bonus stats.
 */
using UnityEngine;

public class WeaponAddonGreatsword_FireNeedleBullet : WeaponAddon
{
    [Header("Fire Needle Bullet")]
    public GameObject needleBulletPrefab;
    public int needleBulletCount = 3;
    public float needleBulletDamageRatio = 0.2f;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnit += HandleAttackUnit;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnit -= HandleAttackUnit;
    }

    private void HandleAttackUnit(UnitAvatar target, DamageInstance instance)
    {
        if (target == null)
            return;

        if (instance.IsCriticalOrExecutionAttack)
        {
            if (instance.fromType == EDamageFromType.DirectAttack)
            {
                if (instance.damageObject == null)
                {
                    UnitAvatar unit = parent.Networkowner.unitAvatar;
                    Vector3 position = target.transform.position;
                    // Each full 20 points of critical damage rate above 50 adds one bullet. A rate
                    // of 95 gives (95 - 50) / 20 = 2.25, truncated to 2, for 3 + 2 = 5 bullets by
                    // default. Rates below 50 give zero or a negative count, which is clamped to
                    // 0.
                    var additionalCount = (int)((instance.criticalDamageRate - 50) / 20f);
                    if(additionalCount < 0)
                    {
                        additionalCount = 0;
                    }
                    for (int i = 0; i < needleBulletCount + additionalCount; i++)
                    {
                        // A new random unit direction is drawn for each bullet.
                        Vector3 randomDir = Random.insideUnitCircle.normalized;
                        // The bonuses compound, because each percentage multiplies the running
                        // total. For example, 100 physical damage with ratio 0.2 and bonuses of
                        // 10, 10 and 10 gives 20, then 22, then 24.2, then 26.62.
                        float damage = unit.GetCustomStat(ECustomStat.PhysicalDamage) * needleBulletDamageRatio;
                        damage += damage * unit.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
                        damage += damage * unit.GetCustomStat(ECustomStat.BasicAttackDamageBonus) / 100f;
                        damage += damage * unit.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f;

                        Bullet.Pool.Spawn(needleBulletPrefab, position, true, EDamageFromType.None, "Weapon_Spike", damage, 0, 0f, unit, unit.GetHostileFactionLayers(EDamageFromType.None), 0.3f, this.transform.position, this.transform.position + randomDir * 5f, null, null, 0f, EDamageElementalType.Physical, true);
                    }
                }
            }
        }
    }
}
