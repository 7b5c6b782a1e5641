/// <summary>
/// Chooses whether a screen flash is timed on scaled or unscaled time.
/// </summary>
public enum EFlashScreenTImeType
{
    SCALED = 0,
    UNSCALED = 1,
}
