/// <summary>
/// Rarity tiers ordered upward, from Common at 0 to Eternal at 4.
/// </summary>
public enum EItemRarity
{
    Common = 0,
    Uncommon = 1,
    Rare = 2,
    Legend = 3,
    Eternal = 4,
}
