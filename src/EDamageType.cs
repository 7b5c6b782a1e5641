/// <summary>
/// How damage is delivered: slice, projectile, elemental effect, or fall.
/// </summary>
public enum EDamageType
{
    Slice = 0,
    Projectile = 1,
    ElementalEffectDamage = 2,
    Fall = 3,
}
