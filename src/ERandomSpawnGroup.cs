/// <summary>
/// Random spawn groups A to D, followed by NONE at 4.
/// </summary>
public enum ERandomSpawnGroup
{
    A = 0,
    B = 1,
    C = 2,
    D = 3,
    NONE = 4,
}
