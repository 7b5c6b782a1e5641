/// <summary>
/// A stack of one item held in an InventoryInstance slot.
/// </summary>
public class ItemOwnInstance
{
    public ItemEntity entity;
    public int quantity;

    public ItemOwnInstance(ItemEntity entity, int quantity)
    {
        this.entity = entity;
        this.quantity = quantity;
    }
}
