/// <summary>
/// Availability state of an item; Default is 0.
/// </summary>
public enum EItemActiveType
{
    Default = 0,
    // Available in game: the same value as Default.
    Active = Default,
    Locked = 1,
    Hidden = 2,
    Disabled = 3,
    PocketDimensionShop = 4,
    TestOnly = 5,
    WitchHat = 6,
}
