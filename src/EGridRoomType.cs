/// <summary>
/// Grid room shapes: one cell, two side by side, two stacked, or four.
/// </summary>
public enum EGridRoomType
{
    ONE = 0,
    TWO_H = 1,
    TWO_V = 2,
    FOUR = 3,
}
