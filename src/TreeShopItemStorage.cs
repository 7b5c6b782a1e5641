using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A player's tree shop purchases. The count of each item lives in the local save as
/// "TreeShopItem_{id}_PurchasedCount"; the host receives the counts with the player's data (Load)
/// and applies them to the player's run.
/// </summary>
public class TreeShopItemStorage : NetworkBehaviour
{
    [Header("Money")]
    public int defaultStartingMoney = 0;

    // id -> purchases, as received by the server.
    private readonly Dictionary<int, int> loadedPurchases = new Dictionary<int, int>();

    public static string PurchasedCountKey(int id)
    {
        return $"TreeShopItem_{id}_PurchasedCount";
    }

    public bool CanBuyItem(TreeShopItemEntity item)
    {
        if (!item || !item.isEnabled)
        {
            return false;
        }

        return SaveManager.Current.GetInt(PurchasedCountKey(item.id), 0) < item.maxQuantity;
    }

    /// <summary>
    /// Records one more purchase in the local save; the caller saves.
    /// </summary>
    public void BuyItem(int id)
    {
        var count = SaveManager.Current.GetInt(PurchasedCountKey(id), 0);
        SaveManager.Current.SetInt(PurchasedCountKey(id), count + 1);
    }

    /// <summary>
    /// Server: takes the player's purchases and applies the stats they grant.
    /// </summary>
    [Server]
    public void Load(DestinyInscriptionPurchaseData[] inscriptions)
    {
        loadedPurchases.Clear();
        if (inscriptions == null)
        {
            return;
        }

        var spawner = GetComponent<PlayerSpawner>();
        var avatar = spawner ? spawner.PlayerAvatar : null;

        foreach (var inscription in inscriptions)
        {
            var item = TreeShopItemDatabase.FindById(inscription.id);
            if (item == null || !item.isEnabled || inscription.purchasedCount <= 0)
            {
                continue;
            }

            int count = Mathf.Min(inscription.purchasedCount, item.maxQuantity);
            loadedPurchases[item.id] = count;

            if (!avatar)
            {
                continue;
            }

            for (int i = 0; i < count; i++)
            {
                foreach (var stat in item.stats)
                {
                    var status = StatusDatabase.CreateStatusEntity(stat);
                    if (status != null)
                    {
                        avatar.AddOrphanedStatusInstance(status);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The money a new run starts with: the default plus what the loaded purchases add.
    /// </summary>
    public int GettStartingMoney()
    {
        int money = defaultStartingMoney;
        foreach (var pair in loadedPurchases)
        {
            var item = TreeShopItemDatabase.FindById(pair.Key);
            if (item != null)
            {
                money += item.startingMoney * pair.Value;
            }
        }

        return money;
    }
}
