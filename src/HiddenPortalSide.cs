/// <summary>
/// Which end of a hidden portal link: entrance or exit.
/// </summary>
public enum HiddenPortalSide
{
    Entrance = 0,
    Exit = 1,
}
