/// <summary>
/// Completes the objective the first time an item whose entity type is Charm is added to the
/// avatar's inventory, listening through the inventory's server item-added event between Connect
/// and Disconnect.
/// </summary>
public class QuestCheckMethod_AcquireSomeItem : QuestCheckMethod
{
    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);

        Controller.Avatar.Inventory.OnItemAddedForServer += OnItemAdded;
    }

    public override void Disconnect()
    {
        Controller.Avatar.Inventory.OnItemAddedForServer -= OnItemAdded;

        base.Disconnect();
    }

    void OnItemAdded(NewItemOwnInstance item)
    {
        if (item.Entity.type == EItemType.Charm)
        {
            Archive();
        }
    }
}
