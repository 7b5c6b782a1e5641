/// <summary>
/// Values of the "ColorblindMode" option.
/// </summary>
public enum ColorblindMode
{
    Normal = 0,
    ON = 1
}
