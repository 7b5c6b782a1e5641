/// <summary>
/// The potion belt beside the inventory grid. Its slots are inventory positions with y 100, one per
/// unlocked slot from x 0; GridInventory holds them with the grid items.
/// </summary>
public static class PotionSlot
{
}
