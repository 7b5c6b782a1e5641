/// <summary>
/// Rank of a monster; Normal is 0.
/// </summary>
public enum EMonsterType
{
    Normal = 0,
    Miniboss = 1,
    Boss = 2,
    Dummy = 3,
}
