/// <summary>
/// Item color tags; None at zero stands for no color.
/// </summary>
public enum EItemColor
{
    None = 0,
    Red = 1,
    Green = 2,
    Blue = 3,
}
