/*
 * Keeps a greatsword permanently transformed while enabled and applies a craving buff whenever the
 * server reports a transform change. Each transformed melee basic attack also gets extra damage
 * percent in proportion to the owner's max HP, and costs the owner HP. Enable and disable
 * subscribe and unsubscribe the same handlers, so both must run for the subscriptions to balance.
 */
using UnityEngine;

public class WeaponAddonGreatsword_BoneBlood : WeaponAddon
{
    /// <summary>
    /// Buff applied, with cravingBuffAmount as its amount, on every server-side transform change.
    /// </summary>
    public CharacterBuff cravingbuffPrefab;
    [Header("Bone Blood")]
    public int maxHpPerDamageAmount = 10;
    public int maxHpPerDamagePercent = 2;
    public float hpCost = 10f;
    public int cravingBuffAmount = 8;

 

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword)
        {
            (parent as WeaponSimple_GreatSword).SetAlwaysTransformed(true);
            (parent as WeaponSimple_GreatSword).OnTransformChangedServerside += OnTransformChangedServerside;
        }

        parent.onBasicAttackCreated += OnBasicAttackCreated;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_GreatSword)
        {
            (parent as WeaponSimple_GreatSword).SetAlwaysTransformed(false);
            (parent as WeaponSimple_GreatSword).OnTransformChangedServerside -= OnTransformChangedServerside;
        }

        parent.onBasicAttackCreated -= OnBasicAttackCreated;
    }

    void OnTransformChangedServerside(bool isTransformed)
    {
        parent.Networkowner.unitAvatar.ApplyBuff(cravingbuffPrefab, cravingBuffAmount);
    }

    void OnBasicAttackCreated(int arg1, ProjectileBase projectile)
    {
        // The bonus applies only while the weapon parameter "IsTransformed" reads 1.
        if(parent && parent.GetWeaponParameter("IsTransformed") == 1 && parent.Networkowner)
        {
            if(projectile)
            {
                if(projectile is MeleeCollision collision)
                {
                    // With MaxHp 150 and the defaults 10 and 2, this gives 150 / 10 * 2 = 30
                    // percent extra damage on the collision.
                    var maxHpGainPercent = (parent.Networkowner.unitAvatar.MaxHp / maxHpPerDamageAmount) * maxHpPerDamagePercent;
                    collision.additionalDamagePercent += maxHpGainPercent;
                    // Each such attack costs hpCost HP, but the result is clamped so it never
                    // drops the owner's HP below 1.
                    var newHp = parent.Networkowner.unitAvatar.hp - hpCost;
                    if(newHp < 1)
                    {
                        newHp = 1;
                    }
                    parent.Networkowner.unitAvatar.SetHp(newHp);
                }
            }
        }
    }
}
