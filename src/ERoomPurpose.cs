/// <summary>
/// What a generated room is for, from entrance and exit to corridor.
/// </summary>
public enum ERoomPurpose
{
    Entrance = 0,
    Exit = 1,
    Combat = 2,
    Essential = 3,
    Event = 4,
    Hidden = 5,
    Corridor = 6,
}
