/// <summary>
/// Availability state of an item; Default is 0.
/// </summary>
public enum EItemActiveType
{
    Default = 0,
    Locked = 1,
    Hidden = 2,
    Disabled = 3,
    PocketDimensionShop = 4,
    TestOnly = 5,
    WitchHat = 6,
}
