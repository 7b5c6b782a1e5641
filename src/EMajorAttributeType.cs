/// <summary>
/// The five major attributes numbered 0 to 4; None is -1.
/// </summary>
public enum EMajorAttributeType
{
    None = -1,
    STR = 0,
    DEX = 1,
    INT = 2,
    CON = 3,
    FOC = 4,
}
