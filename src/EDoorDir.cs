/// <summary>
/// Door sides numbered clockwise, from TOP at 0 to LEFT at 3.
/// </summary>
public enum EDoorDir
{
    TOP = 0,
    RIGHT = 1,
    BOTTOM = 2,
    LEFT = 3,
}
