/// <summary>
/// Why damage did not land: dodged, blocked, denied, or None.
/// </summary>
public enum EDamageFailType
{
    None = 0,
    Dodge = 1,
    Block = 2,
    Deny = 3,
}
