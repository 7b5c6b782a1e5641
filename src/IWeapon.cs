/*
 * Weapon view for tooltips: entity, quality, enhancement tier, damage range and unique effect,
 * plus statuses and sub actions read by index with their counts.
 */
using UnityEngine;

public interface IWeapon : ITooltip
{
    WeaponEntity Entity { get; }
    int Quality { get; }
    int EnhancementTier { get; }
    int StatusCount { get; }
    float MinimumDamage { get; }
    float MaximumDamage { get; }
    WeaponUniqueEffectInformation WeaponUniqueEffectInformation { get; }
    StatusInstance GetStatus(int idx);
    int GetSubActionCount();
    MicroActionInformation GetSubAction(int idx);
}
