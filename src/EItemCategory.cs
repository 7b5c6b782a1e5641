/// <summary>
/// Item categories grouping charms, stone tablets, misc items and combos.
/// </summary>
public enum EItemCategory
{
    Charm = 0,
    StoneTablet = 1,
    Misc = 2,
    Combo = 3,
}
