/// <summary>
/// Main event of a floor. None is 0, and Unknown is a separate value.
/// </summary>
public enum EFloorMainEventType
{
    None = 0,
    Unknown = 1,
    Money = 2,
    EXP = 3,
    HP = 4,
    Merchant = 5,
    Miracle = 6,
    Charm = 7,
    StoneTablet = 8,
    Enchant = 9,
    RandomEncounter = 10,
    Anvil = 11,
    Dice = 12,
    Sapphire = 13,
    MaxHP = 14,
    InventoryStorage = 15,
    /// <summary>
    /// No event and no event presets; skipped where event kinds are listed for scripts.
    /// </summary>
    Nothing = 16,
}
