/*
 * Identifies an inventory item. Connect stores the item, avatar and grid inventory. Identify then
 * asks the overridable RequestItem for a target entity, hands both to the inventory, and plays the
 * success or failure emitter depending on the result. Connect must run before Identify.
 */
using FMODUnity;
using UnityEngine;

public class IdentifiableItem : MonoBehaviour
{
    public NewItemOwnInstance Item { get; private set; }
    public UnitAvatar Avatar { get; private set; }
    public GridInventory Inventory { get; private set; }

    public StudioEventEmitter identiftySoundEvent;
    public StudioEventEmitter identiftyFailSoundEvent;

    public void Connect(NewItemOwnInstance item, UnitAvatar avatar, GridInventory inventory)
    {
        Item = item;
        Avatar = avatar;
        Inventory = inventory;
    }

    public void Disconnect()
    {

    }

    public void Identify()
    {
        ItemEntity entity = RequestItem();

        if(!entity) return;

        if(Inventory.Identify(Item, entity) == EItemIdentificationResult.Success)
        {
            if(identiftySoundEvent)
                identiftySoundEvent.Play();
        }
        else
        {
            if(identiftyFailSoundEvent)
                identiftyFailSoundEvent.Play();
        }
    }

    /// <summary>
    /// The base returns null, so Identify does nothing unless a subclass overrides this.
    /// </summary>
    public virtual ItemEntity RequestItem()
    {
        return null;
    }
}
