/// <summary>
/// Pixel-perfect font sizes; the numbering starts at Medium, not at the smallest size.
/// </summary>
public enum EPixelPerfectFontSize
{
    Medium = 0,
    Small = 1,
    Large = 2,
    ExtraLarge = 3,
    SuperExtraLarge = 4,
    ExtraSmall = 5,
    Small_World = 6,
    ExtraSmall_World = 7,
    SuperExtraSmall_World = 8,
}
