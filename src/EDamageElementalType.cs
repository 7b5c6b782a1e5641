/// <summary>
/// Damage elements; the last three values each name a pair of elements.
/// </summary>
public enum EDamageElementalType
{
    Physical = 0,
    Fire = 1,
    Ice = 2,
    Lightning = 3,
    Chaos = 4,
    Normal = 5,
    IceAndLightning = 6,
    FireAndIce = 7,
    FireAndLightning = 8,
}
