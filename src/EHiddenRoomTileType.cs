/// <summary>
/// Whether a hidden room tile stays hidden or is shown.
/// </summary>
public enum EHiddenRoomTileType
{
    None = 0,
    Show = 1,
}
