/// <summary>
/// Rank of a monster; Normal is 0.
/// </summary>
public enum EMonsterType
{
    // No rank set yet (also the mark of a unit without an HP bar type).
    None = -1,
    Normal = 0,
    Miniboss = 1,
    Boss = 2,
    Dummy = 3,
    // Critters and beasts; some hard-mode rules treat them apart.
    Animal = 4,
    // Other names for Normal, the ordinary hostile monster.
    Enemy = Normal,
    NORMAL = Normal,
}
