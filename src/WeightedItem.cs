/// <summary>
/// An item entry with its drop weight, for WeightedItemSelector.
/// </summary>
public class WeightedItem
{
    public ItemEntity item;
    public int weight;

    public WeightedItem(ItemEntity item, int weight)
    {
        this.item = item;
        this.weight = weight;
    }
}
