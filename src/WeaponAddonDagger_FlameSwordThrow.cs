/*
 * Throws a special-attack projectile at a random nearby enemy whenever the owner's avatar raises
 * the ADDFLAMESWORD battle callback. Enable and disable pair the subscription on the avatar. The
 * handler gathers candidates with SearchTarget, aims from the owner's position, and fires fireData
 * through the parent weapon.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonDagger_FlameSwordThrow : WeaponAddon
{
    public NewWeaponFireData fireData;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        
        if (parent && parent.Networkowner)
        {
            parent.Networkowner.unitAvatar.OnUniversalBattleCallback += HandleUniversalBattleCallback;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        
        if (parent && parent.Networkowner)
        {
            parent.Networkowner.unitAvatar.OnUniversalBattleCallback -= HandleUniversalBattleCallback;
        }
    }

    private void HandleUniversalBattleCallback(string arg1, int arg2)
    {
        // Other callback names are ignored, and arg2 is not used.
        if (arg1 == "ADDFLAMESWORD")
        {
            if (parent && parent.Networkowner)
            {
                Vector3 spawnPos = parent.Networkowner.transform.position;

                var search = SearchTarget(parent.Networkowner.unitAvatar);

                if (search != null && search.Count > 0)
                {
                    // One candidate is picked at random, and the direction from the owner toward
                    // it is normalized.
                    Vector2 dir = (search.GetRandom().transform.position - spawnPos).normalized;

                    parent.CreateSpecialAttackProjectileFullyManual(fireData, 
                        spawnPos, 
                        dir);
                }
                else
                {
                    Debug.LogWarning("No target found for Flame Sword Throw");
                }
            }
        }
    }
    
    /// <summary>
    /// Returns null for a missing avatar. Otherwise it returns a list, possibly empty, of creatures
    /// that are alive, hostile to fromAvatar, targetable, active, have a TopdownActor.YPos of at
    /// most 5, and are within 10 units.
    /// </summary>
    private List<UnitAvatar> SearchTarget(UnitAvatar fromAvatar)
    {
        if (!fromAvatar)
        {
            return null;
        }
        
        float range = 10;
                
        List<UnitAvatar> results = new List<UnitAvatar>();
                
        foreach (UnitAvatar a in CombatManager.Instance.AllCreatures)
        {
            if (!a)
            {
                continue;
            }

            if (a.IsDead)
            {
                continue;
            }
                        
            // Skips the caster itself and any creature whose hostile faction layers do not include
            // fromAvatar's faction.
            if (a == fromAvatar || !CombatManager.ContainsAttackableFaction(a.GetHostileFactionLayers(), fromAvatar.faction))
            {
                continue;
            }

            if (a.canBeTarget.IsFalse())
            {
                continue;
            }

            if (a.TopdownActor.YPos > 5)
            {
                continue;
            }

            if (!a.gameObject.activeSelf)
            {
                continue;
            }

            if (Vector3.Distance(a.transform.position, fromAvatar.transform.position) > range)
            {
                continue;
            }
                        
            results.Add(a);
        }

        return results;
    }
}
