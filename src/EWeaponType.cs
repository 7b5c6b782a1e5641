/// <summary>
/// Weapon kinds, with Random as the last value at 8.
/// </summary>
public enum EWeaponType
{
    SwordAndShield = 0,
    GreatSword = 1,
    Dagger = 2,
    Crossbow = 3,
    StaffMagic = 4,
    Katana = 5,
    Golem = 6,
    Staff = 7,
    Random = 8,
}
