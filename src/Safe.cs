using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A merchant's safe: a GridInventory holding the merchant's stock beside the stall. While the
/// merchant lives, the stall trades through it; once the merchant is gone its contents can be
/// taken. Safes in the scene are kept in a registry so a merchant can find the one next to it.
/// </summary>
[RequireComponent(typeof(GridInventory))]
public class Safe : NetworkBehaviour
{
    private static List<Safe> safes = new List<Safe>();

    // How far from a merchant a safe may stand to be its own.
    public const float FindRadius = 6f;

    [SyncVar]
    public UnitAI_NewBasic connectedMerchant;

    public UnitAI_NewBasic NetworkconnectedMerchant
    {
        get => connectedMerchant;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref connectedMerchant, 1uL, null);
    }

    public GridInventory Inventory { get; private set; }

    public static void Initialize()
    {
        safes = new List<Safe>();
    }

    public static void Destroy()
    {
        safes.Clear();
    }

    /// <summary>
    /// The nearest safe within FindRadius of the position, or null.
    /// </summary>
    public static Safe Find(Vector3 position)
    {
        Safe nearest = null;
        float nearestDistance = FindRadius;
        foreach (var safe in safes)
        {
            if (!safe)
            {
                continue;
            }

            float distance = Vector2.Distance(safe.transform.position, position);
            if (distance <= nearestDistance)
            {
                nearest = safe;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    private void Awake()
    {
        Inventory = GetComponent<GridInventory>();
        safes.Add(this);
    }

    private void OnDestroy()
    {
        safes.Remove(this);
    }

    private bool MerchantAlive => connectedMerchant && connectedMerchant.Avatar && !connectedMerchant.Avatar.IsDead;

    /// <summary>
    /// Stocks the safe (server).
    /// </summary>
    [Server]
    public void GenerateItemInInventory(ItemMetadata[] items)
    {
        Inventory.AddItems(items, false, false);
    }

    /// <summary>
    /// Takes quantity of the item at (x, y) out of the safe.
    /// </summary>
    public void RequestDecreaseItem(sbyte x, sbyte y, sbyte quantity)
    {
        Inventory.DecreaseItemQuantity(x, y, quantity);
    }

    /// <summary>
    /// The stall's interaction. With a living merchant the local player trades with it (the shop
    /// panel over this safe, beside the inventory); without one the player takes what fits in the inventory.
    /// </summary>
    public void Trade(GameObject actor)
    {
        if (!actor.TryGetComponent(out UnitAvatar avatar) || !avatar.isOwned)
        {
            return;
        }

        if (MerchantAlive)
        {
            var merchant = connectedMerchant;
            var shopPanel = UIManager.Instance.GetElement<UI_ShopPanel>();
            shopPanel.Open(avatar.Name, avatar, avatar.Inventory,
                merchant.Avatar.Name, merchant.Avatar, Inventory, ETradeType.BuyAndSell, merchant.socialID);
            // The inventory opens beside the shop, sharing its control: items are bought into and
            // sold from its grid.
            var statusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
            statusPanel.ControlCombine(shopPanel);
            statusPanel.Open();
            return;
        }

        if (isServer)
            ServerTakeAll(avatar);
        else
            CmdTakeAll(avatar);
    }

    [Command(requiresAuthority = false)]
    private void CmdTakeAll(UnitAvatar taker)
    {
        ServerTakeAll(taker);
    }

    /// <summary>
    /// Moves every stack that the taker's inventory accepts; the rest stays in the safe.
    /// </summary>
    [Server]
    private void ServerTakeAll(UnitAvatar taker)
    {
        if (!taker || !taker.Inventory || MerchantAlive)
        {
            return;
        }

        foreach (var item in new List<NewItemOwnInstance>(Inventory.inventoryMatrix.Values))
        {
            var entity = item.Entity;
            if (!entity)
            {
                continue;
            }

            var result = taker.Inventory.CanAddItem(entity, item.Quantity);
            if (result != ItemAdditionCheckResult.Success && result != ItemAdditionCheckResult.Success_Stack)
            {
                continue;
            }

            taker.Inventory.AddItem(new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity));
            RequestDecreaseItem(item.XIdx, item.YIdx, item.Quantity);
        }
    }
}
