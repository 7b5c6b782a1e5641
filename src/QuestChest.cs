/*
 * A chest that holds quest reward items and deletes itself once empty. SetRewards fills its
 * inventory with one unit of each Item reward, each under a random instance ID. An interaction on
 * the server moves every stack into the actor's inventory. Update then removes the chest, with an
 * optional effect, once its timer fires while the inventory is empty.
 */
using Mirror;
using UnityEngine;

public class QuestChest : MonoBehaviour, IRandomID
{
    public UnityEngine.GameObject createFxPrefab;
    public UnityEngine.GameObject destroyFxPrefab;
    public Interactable interactable;
    public GridInventory inventory;

    Timer selfDestroyTimer = new Timer(1);

    private QuestController owner;
    private QuestReward[] rewards;
    
    public int RandomID { get; private set; }
    public void SetRandomID(int id)
    {
        this.RandomID = id;
    }

    private void Awake()
    {
        // Paired with the removal in OnDestroy so the interactable stops calling a destroyed
        // chest.
        interactable.OnInteraction += OpenChest;

        if (createFxPrefab)
        {
            SpriteFx.Pool.Spawn(createFxPrefab, this.transform.position, null);
        }
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= OpenChest;
    }

    private void Update()
    {
        // The timer advances only while the chest is empty, because the condition short-circuits.
        if (inventory.IsEmpty() && selfDestroyTimer.Update(Time.deltaTime))
        {
            if (destroyFxPrefab)
            {
                SpriteFx.Pool.Spawn(destroyFxPrefab, this.transform.position, null);
            }

            Destroy(this.gameObject);
        }
    }

    public void SetRewards(QuestController owner, QuestReward[] rewards)
    {
        this.owner = owner;
        this.rewards = rewards;

        System.Random random = new System.Random();

        foreach (var r in rewards)
        {
            if (r.type == QuestRewardType.Item)
            {
                // Adds quantity 1 per Item reward; other reward types put nothing in the chest.
                inventory.AddItem(new ItemMetadata(random.Next(), r.itemValue.id, 1), notification: true);
            }
        }
    }

    void OpenChest(GameObject actor)
    {
        // The rewards go to the player who opens the chest; the emptied chest then removes itself.
        var avatar = actor.GetComponent<UnitAvatar>();
        // Only the server moves items, and the actor needs a UnitAvatar with an inventory.
        if (!avatar || !avatar.Inventory || !inventory.isServer)
        {
            return;
        }
        // Copies the values first, so removing stacks does not change the collection being
        // enumerated.
        foreach (var item in new System.Collections.Generic.List<NewItemOwnInstance>(inventory.inventoryMatrix.Values))
        {
            inventory.DecreaseItemQuantity(item.XIdx, item.YIdx, item.Quantity);
            avatar.Inventory.AddItem(new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity));
        }
    }
}
