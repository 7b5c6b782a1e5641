/// <summary>
/// UnknownError is -1; only Success and Success_Stack are successes.
/// </summary>
public enum ItemAdditionCheckResult
{
    UnknownError = -1,
    Success = 0,
    Success_Stack = 1,
    // Added into an empty slot: the same outcome as Success.
    Success_NewSlot = Success,
    Full = 2,
    LimitQuantity = 3,
    HasSameUnique = 4,
    TypeMatchFail = 5,
    UniquePairLevelOver = 6,
    HasConnectedUniqueItem = 7,
    HasSameUniqueInSubBag = 8,
    ItemNotFound = 9,
    PermissionDenied = 10,
}
