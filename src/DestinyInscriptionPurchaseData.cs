/// <summary>
/// Serializable record of how many times one inscription id was purchased.
/// </summary>
[System.Serializable]
public struct DestinyInscriptionPurchaseData
{
    public int id;
    public int purchasedCount;
}
