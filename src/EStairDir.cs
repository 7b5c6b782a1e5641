/// <summary>
/// Stair direction: up or down.
/// </summary>
public enum EStairDir
{
    Up = 0,
    Down = 1,
}
