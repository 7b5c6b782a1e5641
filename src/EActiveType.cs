/// <summary>
/// Classifies an active casting source as ability, magic, charm or weapon.
/// </summary>
public enum EActiveType
{
    Ability = 0,
    Magic = 1,
    Charm = 2,
    Weapon = 3,
}
