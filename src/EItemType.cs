/// <summary>
/// Item types numbered 0 to 7, from misc goods to identifiable items.
/// </summary>
public enum EItemType
{
    Misc = 0,
    ThrowingWeapon = 1,
    Potion = 2,
    Food = 3,
    Scroll = 4,
    Charm = 5,
    StoneTablet = 6,
    Identifiable = 7,
}
