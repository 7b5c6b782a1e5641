/// <summary>
/// How a weapon fires: melee hits or bullets.
/// </summary>
public enum EWeaponFireType
{
    Melee = 0,
    Bullet = 1,
}
