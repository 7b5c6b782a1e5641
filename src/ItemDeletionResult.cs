/// <summary>
/// Result of deleting an item, covering quantity, slot and permission failures.
/// </summary>
public enum ItemDeletionResult
{
    Success = 0,
    NotEnoughQuantity = 1,
    EmptySlot = 2,
    PermissionDenied = 3,
    IdxOutOfBound = 4,
}
