/*
 * Adds flat bonus damage to the melee basic attacks of a great sword while it is transformed or is
 * always transformed. Each time a basic attack is created, it reads a base value from a
 * KeywordDatabase constant and adds a percentage of the owner's string-keyed stat. It then raises
 * the melee hit's additionalDamage by the total.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_TransformAttackBonus : WeaponAddon
{
    public string transformAttackBonusDamageConstKey = "greatSwordTransformAdditionalDamage";
    public string relatedStatBonusConstKey = "greatSwordTransformDefenseToDamageRatio";
    public string relatedStatUnsafe = "DAMAGEREDUCTION";

    /// <summary>
    /// This field stays null when the parent is not a great sword, which turns off the bonus in
    /// OnBasicAttackCreated.
    /// </summary>
    private WeaponSimple_GreatSword greatSword;
    
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        parent.onBasicAttackCreated += OnBasicAttackCreated;

        if (parent is WeaponSimple_GreatSword greatSword_Object)
        {
            greatSword = greatSword_Object;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        parent.onBasicAttackCreated -= OnBasicAttackCreated;
    }

    private void OnBasicAttackCreated(int arg1, ProjectileBase projectile)
    {
        if (parent && greatSword)
        {
            // A weapon parameter value of 1 marks the transformed state; isAlwaysTransformed
            // bypasses that check.
            if (parent.GetWeaponParameter("IsTransformed") == 1 || greatSword.isAlwaysTransformed)
            {
                if (projectile)
                {
                    if (projectile is MeleeCollision)
                    {
                        MeleeCollision meleeCollision = (MeleeCollision) projectile;

                        float messageDamage = KeywordDatabase.GetConstValue(transformAttackBonusDamageConstKey);
                        
                        if (parent.Networkowner)
                        {
                            float messageRatio =
                                KeywordDatabase.GetConstValue(relatedStatBonusConstKey);
                            
                            float statValue = parent.Networkowner.unitAvatar.GetCustomStatUnsafe(relatedStatUnsafe);

                            // The ratio is a percent: a stat value of 40 with a ratio of 50 adds
                            // 20 to the base damage.
                            float statBonus = (float)statValue * messageRatio / 100f;

                            messageDamage += statBonus;
                        }
                        
                        Debug.Log($"Add Damage: {messageDamage}");

                        // The damage is added rather than assigned, so other bonuses already on
                        // the same projectile are kept.
                        meleeCollision.additionalDamage += messageDamage;
                    }
                }
            }
        }
    }
}
