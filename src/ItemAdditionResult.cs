/// <summary>
/// Result of adding an item; IdxOutOfBound reports a slot index outside range.
/// </summary>
public enum ItemAdditionResult
{
    Success = 0,
    Full = 1,
    LimitQuantity = 2,
    PermissionDenied = 3,
    IdxOutOfBound = 4,
}
