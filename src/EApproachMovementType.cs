/// <summary>
/// Says whether movement closes in on its target, backs away, or neither.
/// </summary>
public enum EApproachMovementType
{
    None = 0,
    Closer = 1,
    Farther = 2,
}
