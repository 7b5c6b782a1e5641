/*
 * Keeps a static catalogue of item definitions loaded from Resources and answers lookups, rarity
 * rolls, colours, names and price formulas. Initialize must run before any lookup. It fills the id
 * map, the ordered id list and the pocket-dimension and witch-hat lists, plus the category,
 * arrangement-bonus, colour and name tables, and then calls the mod loader last. Register and
 * Modify let mod code add or change entries in those same tables after that point. Destroy nulls
 * most tables, so lookups need another Initialize afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ItemDatabase
{
    public static readonly Color CharmColor = new Color32(96, 132, 180, 255);
    public static readonly Color StoneTabletColor = new Color32(106, 141, 99, 255);

    public static readonly Color CommonColor = new Color32(255, 255, 255, 255);
    public static readonly Color UncommonColor = new Color32(73, 153, 255, 255);
    public static readonly Color RareColor = new Color32(255, 210, 0, 255);
    public static readonly Color LegendColor = new Color32(255, 0, 142, 255);
    public static readonly Color EternalColor = new Color32(255, 165, 202, 255);

    /// <summary>
    /// Null until Initialize. Many lookups below index it directly and throw if it has not been
    /// filled.
    /// </summary>
    private static Dictionary<int, ItemEntity> itemDictionary = null;
    private static Dictionary<string, ItemCategoryEntity> itemCategories = null;
    private static List<ItemEntity> allPocketDimensionItems = new List<ItemEntity>();
    private static List<ItemEntity> allWitchHatItems = new List<ItemEntity>();
    private static Dictionary<int, ArrangementBonusEntity> arrangementBonuses = null;
    /// <summary>
    /// Keeps ids in insertion order: loaded items first, then Register calls. GetAllItemID and
    /// GetAllCharm follow this order.
    /// </summary>
    private static List<int> itemIDList = null;
    private static Dictionary<EItemRarity, Color> itemColorByRarity = null;
    private static Dictionary<EItemRarity, LocalizedString> rarityNames = null;
    private static Dictionary<EItemType, LocalizedString> typeNames = null;
    private static Sprite dummyItemSprite = null;

    public static void Initialize()
    {
        itemDictionary = new Dictionary<int, ItemEntity>();
        itemIDList = new List<int>();
        itemColorByRarity = new Dictionary<EItemRarity, Color>();
        rarityNames = new Dictionary<EItemRarity, LocalizedString>();
        typeNames = new Dictionary<EItemType, LocalizedString>();

        itemCategories = new Dictionary<string, ItemCategoryEntity>();
        allPocketDimensionItems = new List<ItemEntity>();
        allWitchHatItems = new List<ItemEntity>();
        arrangementBonuses = new Dictionary<int, ArrangementBonusEntity>();

        var allItems = Resources.LoadAll<ItemEntity>("Item");

        foreach (var item in allItems)
        {
            // Disabled items never enter any table.
            if (item.activeType == EItemActiveType.Disabled)
            {
                continue;
            }

            // On a duplicate id the first item loaded keeps the slot and later ones are only
            // logged.
            if (itemDictionary.ContainsKey(item.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", item, item.id, itemDictionary[item.id]));
            }
            else
            {
                itemIDList.Add(item.id);
                itemDictionary.Add(item.id, item);

                if (item.activeType == EItemActiveType.PocketDimensionShop)
                {
                    allPocketDimensionItems.Add(item);
                }
                else if (item.activeType == EItemActiveType.WitchHat)
                {
                    allWitchHatItems.Add(item);
                }
            }
        }

        var itemCategoryEntities = Resources.LoadAll<ItemCategoryEntity>("ItemCategory");

        foreach (var entity in itemCategoryEntities)
        {
            // The indexer overwrites, so a later category with the same id replaces the earlier
            // one without a log.
            itemCategories[entity.id] = entity;
        }

        var arrangementEntities = Resources.LoadAll<ArrangementBonusEntity>("ArrangementBonus");

        foreach (var entity in arrangementEntities)
        {
            // Only enabled bonuses are kept, and duplicates are last-wins as with categories.
            if (entity.isEnabled)
            {
                arrangementBonuses[entity.id] = entity;
            }
        }

        itemColorByRarity.Add(EItemRarity.Common, CommonColor);
        itemColorByRarity.Add(EItemRarity.Uncommon, UncommonColor);
        itemColorByRarity.Add(EItemRarity.Rare, RareColor);
        itemColorByRarity.Add(EItemRarity.Legend, LegendColor);
        itemColorByRarity.Add(EItemRarity.Eternal, EternalColor);

        rarityNames.Add(EItemRarity.Common, new LocalizedString("ItemRarity_Common"));
        rarityNames.Add(EItemRarity.Uncommon, new LocalizedString("ItemRarity_Uncommon"));
        rarityNames.Add(EItemRarity.Rare, new LocalizedString("ItemRarity_Rare"));
        rarityNames.Add(EItemRarity.Legend, new LocalizedString("ItemRarity_Legend"));
        rarityNames.Add(EItemRarity.Eternal, new LocalizedString("ItemRarity_Eternal"));

        typeNames.Add(EItemType.Food, new LocalizedString("ItemType_Food"));
        typeNames.Add(EItemType.Charm, new LocalizedString("ItemType_Charm"));
        typeNames.Add(EItemType.Misc, new LocalizedString("ItemType_Misc"));
        typeNames.Add(EItemType.Potion, new LocalizedString("ItemType_Potion"));
        typeNames.Add(EItemType.Scroll, new LocalizedString("ItemType_Scroll"));
        typeNames.Add(EItemType.StoneTablet, new LocalizedString("ItemType_StoneTablet"));
        typeNames.Add(EItemType.ThrowingWeapon, new LocalizedString("ItemType_ThrowingWeapon"));

        // Runs after every table above is filled, so the mod loader sees the complete catalogue.
        BratavexModAPI.LoadModItemDatabase();
    }

    public static void Destroy()
    {
        itemDictionary = null;
        itemIDList = null;
        itemColorByRarity = null;
        rarityNames = null;
        typeNames = null;
        itemCategories = null;
        allPocketDimensionItems = null;
        arrangementBonuses = null;
    }

    public static int GenerateInstanceID(System.Random rand)
    {
        // Defers to the dungeon manager when one exists. Otherwise it returns the next
        // non-negative int from the given generator.
        if (DungeonManager.Instance)
        {
            return DungeonManager.Instance.GenerateInstanceID(rand);
        }
        else
        {
            return rand.Next();
        }
    }

    public static int GetIdentifyCost(ItemEntity item)
    {
        // Truncates 20% of cost, for example a cost of 150 gives 30 and a cost of 7 gives 1.
        return (int)(item.cost * 0.2f);
    }

    public static int GetItemBuyPrice(ItemEntity item, int shopNegotiation, int buyerNegotiation)
    {
        return (int)(item.cost * GetNegoRatio(shopNegotiation, buyerNegotiation));
    }

    public static int GetItemSellPrice(ItemEntity item, int shopNegotiation, int buyerNegotiation)
    {
        return (int)(item.cost * GetNegoSellRatio(shopNegotiation, buyerNegotiation));
    }

    /// <summary>
    /// Mathf.Lerp clamps its factor to 0..1. For example, shop 100 and buyer 0 give Lerp(1, 3, 0.5)
    /// = 2. A gap of 200 or more caps the ratio at 3, and a buyer 100 or more ahead floors it at
    /// 0.66.
    /// </summary>
    public static float GetNegoRatio(int shopNegotiation, int buyerNegotiation)
    {
        var diffFactor = (float)(shopNegotiation - buyerNegotiation);

        if (diffFactor >= 0.0f)
        {
            return Mathf.Lerp(1f, 3f, diffFactor / 200f);
        }
        else
        {
            return Mathf.Lerp(1f, 0.66f, diffFactor / -100f);
        }
    }

    /// <summary>
    /// Example: a difference of 50 gives Lerp(0.5, 0.1, 0.5) = 0.3. A buyer 100 or more ahead gets
    /// the 0.65 cap, and a shop 100 or more ahead gives only 0.1.
    /// </summary>
    public static float GetNegoSellRatio(int shopNegotiation, int buyerNegotiation)
    {
        var diffFactor = (float)(shopNegotiation - buyerNegotiation);

        if (diffFactor >= 0.0f)
        {
            return Mathf.Lerp(0.5f, 0.1f, diffFactor / 100f);
        }
        else
        {
            return Mathf.Lerp(0.5f, 0.65f, diffFactor / -100f);
        }
    }

    public static ItemEntity FindItemById(int id)
    {
        // Returns null for unknown ids rather than throwing.
        return itemDictionary.ContainsKey(id) ? itemDictionary[id] : null;
    }

    // 모드에서 쓰고 있는 getAllItemID가 static임을 가정하고 작성된 코드이기 때문에 반드시 유지해야한다.
    public static int[] GetAllItemID()
    {
        // Returns a copy, so callers cannot change the internal list.
        return itemIDList.ToArray();
    }

    public static void CalculateLuck(float luck, float uncommonNegative, float uncommonLHS, float uncommonRHS, float rareNegative, float rareLHS, float rareRHS, float legendNegative, float legendLHS, float legendRHS, out float uncommon, out float rare, out float legend)
    {
        // Luck from 0 upward moves each chance from LHS toward RHS, and Lerp clamps luck above 1
        // to the RHS values.
        if (luck >= 0f)
        {
            uncommon = Mathf.Lerp(uncommonLHS, uncommonRHS, luck * 1.0F);
            rare = Mathf.Lerp(rareLHS, rareRHS, luck * 1.0F);
            legend = Mathf.Lerp(legendLHS, legendRHS, luck * 1.0F);
        }
        else
        {
            // Negative luck is capped at -0.5 and mapped onto 0..1. For example, luck -0.25 gives
            // lerp 0.5, so uncommonLHS 0.2 and uncommonNegative 0.1 give 0.15.
            if (luck < -0.5F)
            {
                luck = -0.5F;
            }

            var lerp = (luck) / -0.5F;
            uncommon = Mathf.Lerp(uncommonLHS, uncommonNegative, lerp);
            rare = Mathf.Lerp(rareLHS, rareNegative, lerp);
            legend = Mathf.Lerp(legendLHS, legendNegative, lerp);
        }
    }

    public static EItemRarity GetRandomRarity(System.Random seed, float uncommon, float rare, float legend)
    {
        var roll = (float)seed.NextDouble();
        EItemRarity rarity;

        // The thresholds are cumulative. With legend 0.05, rare 0.1 and uncommon 0.25, a roll of
        // 0.12 is Rare, and anything at 0.4 or above is Common. If the three chances sum to 1 or
        // more, Common can never come up.
        if (roll < legend)
        {
            rarity = EItemRarity.Legend;
        }
        else if (roll < legend + rare)
        {
            rarity = EItemRarity.Rare;
        }
        else if (roll < legend + rare + uncommon)
        {
            rarity = EItemRarity.Uncommon;
        }
        else
        {
            rarity = EItemRarity.Common;
        }

        return rarity;
    }

    public static ItemCategoryEntity FindItemCategory(string id)
    {
        if (itemCategories.ContainsKey(id))
        {
            return itemCategories[id];
        }
        else
        {
            return null;
        }
    }

    public static ItemCategoryEntity[] GetAllItemCategory()
    {
        return itemCategories.Values.ToArray();
    }

    public static IEnumerable<ItemEntity> GetAllPocketDimensionItems()
    {
        // Returns the live list itself, so items registered later show up in earlier results.
        return allPocketDimensionItems;
    }

    public static IEnumerable<ItemEntity> GetAllWitchHatItems()
    {
        return allWitchHatItems;
    }

    /// <summary>
    /// Every charm item, in the order the items were loaded.
    /// </summary>
    public static ItemEntity[] GetAllCharm()
    {
        var charms = new List<ItemEntity>();
        // Walks the ordered id list, so charms added through Register follow the loaded ones.
        foreach (int id in itemIDList)
        {
            ItemEntity item = itemDictionary[id];
            if (item.type == EItemType.Charm)
            {
                charms.Add(item);
            }
        }
        return charms.ToArray();
    }

    public static IEnumerable<ArrangementBonusEntity> GetAllArrangementBonuses()
    {
        // Null after Destroy, which yields an empty sequence instead of throwing.
        if (arrangementBonuses == null)
        {
            return new ArrangementBonusEntity[0];
        }
        else
        {
            return arrangementBonuses.Values;
        }
    }

    public static Sprite GetDummyIconSprite()
    {
        // Loaded lazily and cached. Unity's bool conversion also reloads it after the cached
        // sprite has been destroyed.
        if (dummyItemSprite == false)
        {
            dummyItemSprite = Resources.Load<Sprite>("SystemSprite/EmptyIcon");
        }

        return dummyItemSprite;
    }

    public static Color GetColorViaItemRarity(EItemRarity rarity)
    {
        // Returns white before Initialize or after Destroy. A rarity outside the five added in
        // Initialize throws KeyNotFoundException.
        return itemColorByRarity == null ? Color.white : itemColorByRarity[rarity];
    }

    public static LocalizedString GetItemRarityName(EItemRarity rarity)
    {
        return rarityNames[rarity];
    }

    public static LocalizedString GetItemTypeName(EItemType type)
    {
        return typeNames[type];
    }

    public static bool IsAvailableInQuickSlot(EItemType type)
    {
        return type == EItemType.Food
            || type == EItemType.Potion
            || type == EItemType.Scroll;
    }

    /// <summary>
    /// Food, Charm, StoneTablet and any other type not listed do not stack beyond 1.
    /// </summary>
    public static sbyte MaxStackCount(EItemType type)
    {
        switch (type)
        {
            case EItemType.Potion:
                return 5;

            case EItemType.ThrowingWeapon:
                return 50;

            case EItemType.Scroll:
                return 30;

            case EItemType.Misc:
                return 30;

            default:
                return 1;
        }
    }

    public static LocalizedString GetItemTypeString(EItemType type)
    {
        // Builds the key from the enum name. For example, Potion gives "ItemType_Potion", the same
        // key typeNames holds, but as a new instance on each call.
        return new LocalizedString(string.Format("ItemType_{0}", type));
    }

    /// <summary>
    /// Registers an entirely new item into the database. Modders should use this.
    /// </summary>
    public static void Register(ItemEntity item)
    {
        // Follows the same rules as the Initialize loop, except that a duplicate id is rejected
        // with a log rather than kept as the first entry. The item dictionary must already exist.
        if (item == null)
        {
            Debug.LogWarning("[BratavexMod] Item Register: item is null");
            return;
        }
        if (item.activeType == EItemActiveType.Disabled)
        {
            return;
        }
        if (itemDictionary.ContainsKey(item.id))
        {
            Debug.LogError($"[BratavexMod] Item Register: id {item.id} already exists, use Modify()");
            return;
        }
        itemIDList.Add(item.id);
        itemDictionary.Add(item.id, item);

        if (item.activeType == EItemActiveType.PocketDimensionShop)
        {
            allPocketDimensionItems.Add(item);
        }
        else if (item.activeType == EItemActiveType.WitchHat)
        {
            allWitchHatItems.Add(item);
        }
    }

    /// <summary>
    /// Modifies an existing item by id. The lambda receives the item and can change any field.
    /// Example: ItemDatabase.Modify(135, item => item.cost = 200);
    /// </summary>
    public static void Modify(int id, System.Action<ItemEntity> modifier)
    {
        if (itemDictionary.TryGetValue(id, out var item))
        {
            // A throwing modifier is logged and does not escape. Fields it changed before throwing
            // stay changed.
            try { modifier(item); }
            catch (System.Exception e) { Debug.LogError($"[BratavexMod] Item Modify {id} failed: {e}"); }
        }
        else
        {
            Debug.LogWarning($"[BratavexMod] Item Modify: id {id} not found");
        }
    }
}
