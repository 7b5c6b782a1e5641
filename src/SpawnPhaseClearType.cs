/// <summary>
/// When a spawn phase counts as cleared: none remaining, or only a few.
/// </summary>
public enum SpawnPhaseClearType
{
    CLEAR = 0,
    FEWREMAINING = 1,
}
