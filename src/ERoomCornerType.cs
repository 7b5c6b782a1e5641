/// <summary>
/// Room corners numbered row by row from the top, left before right.
/// </summary>
public enum ERoomCornerType
{
    UpLeft = 0,
    UpRight = 1,
    DownLeft = 2,
    DownRight = 3,
}
