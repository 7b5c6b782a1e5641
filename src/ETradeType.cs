/// <summary>
/// What a trader allows: buying only, selling only, or both.
/// </summary>
public enum ETradeType
{
    BuyOnly = 0,
    SellOnly = 1,
    BuyAndSell = 2,
}
