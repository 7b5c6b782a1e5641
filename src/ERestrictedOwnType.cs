/// <summary>
/// Ownership restriction on an item: none, or a starting item.
/// </summary>
public enum ERestrictedOwnType
{
    None = 0,
    StartingItem = 1,
}
