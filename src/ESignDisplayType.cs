/// <summary>
/// Sign display style: normal, or the player house variant.
/// </summary>
public enum ESignDisplayType
{
    Normal = 0,
    PlayerHouse = 1,
}
