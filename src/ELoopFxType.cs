/// <summary>
/// Kind of looping effect: a sprite effect or an elemental particle.
/// </summary>
public enum ELoopFxType
{
    SpriteFx = 0,
    ElementalParticle = 1,
}
