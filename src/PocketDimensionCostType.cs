/// <summary>
/// Pocket dimension costs paid in sapphire: for unlocking or for buying.
/// </summary>
public enum PocketDimensionCostType
{
    SapphireUnlock = 0,
    SapphireBuy = 1,
}
