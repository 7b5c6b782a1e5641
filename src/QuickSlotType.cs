/// <summary>
/// Quick slot contents: empty, magic, active, or one of three weapon actions.
/// </summary>
public enum QuickSlotType
{
    Empty = 0,
    Magic = 1,
    Active = 2,
    Weapon_Basic = 3,
    Weapon_Special = 4,
    Weapon_Reload = 5,
}
