/*
 * Shared contract for castable actives: firing at an aimed position or target, name and effect
 * texts, an icon, and cooldown queries that take a level and can be shortened by a ratio.
 */
using UnityEngine;

public interface IActiveCasting
{
    EActiveType ActiveType { get; }
    bool autoBindQuickSlotClientside { get; set; }
    void FireCasting(Vector3 aimedPosition, UnitAvatar aimedTarget);
    string GetNameString();
    string GetEffectString();
    string GetEffectHeaderString();
    string GetEffectValueString();
    Sprite GetIcon();
    float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset);
    float GetCooldownRatio();
    void CooldownDecrease(float ratio);
}
