/// <summary>
/// Success is 0; the other values say why it failed.
/// </summary>
public enum EItemIdentificationResult
{
    Success = 0,
    // The item was identified: the same value as Success.
    IsIdentified = Success,
    NotEnoughMoney = 1,
    InventoryFull = 2,
}
