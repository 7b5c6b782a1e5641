/// <summary>
/// Success is 0; the other values say why it failed.
/// </summary>
public enum EItemIdentificationResult
{
    Success = 0,
    NotEnoughMoney = 1,
    InventoryFull = 2,
}
