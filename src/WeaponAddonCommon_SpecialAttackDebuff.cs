/*
 * Adds a chance-based debuff to special attacks. While the addon is enabled it listens to the
 * owner's special-attack event and applies debuffPrefab to victims that are living UnitAvatars
 * whose damage instance does not set ignoreDebuff. It also applies the inherited stat list.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_SpecialAttackDebuff : WeaponAddonCommon_Status
{
    public CharacterDebuff debuffPrefab;
    public float debuffPercent = 100f;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        
        parent.Networkowner.OnSpecialAttack += InflictDebuff;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        
        parent.Networkowner.OnSpecialAttack -= InflictDebuff;
    }

    private void InflictDebuff(CombatBehaviour victim, DamageInstance instance, ProjectileBase projectile)
    {
        if (victim)
        {
            if (victim is UnitAvatar avatar)
            {
                if (!avatar.IsDead && !instance.ignoreDebuff)
                {
                    // Float Random.Range includes both ends, so 100 always passes; a value of 30
                    // gives roughly a 30% chance.
                    if (Random.Range(0f, 100f) <= debuffPercent)
                    {
                        avatar.ApplyDebuff(debuffPrefab, parent.Networkowner.unitAvatar);
                    }   
                }
            }
        }
    }
}
