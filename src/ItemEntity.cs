using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The shared data of one item, loaded by ItemDatabase from Resources/Item.
/// </summary>
[CreateAssetMenu(fileName = "New Item", menuName = "Item/Item")]
public class ItemEntity : ScriptableObject, ITooltip, IItemEntity
{
    /// <summary>
    /// How the item behaves once owned. StartUp items mark the starting item of a category.
    /// </summary>
    public enum EItemBehaviour
    {
        Default,
        StartUp,
    }

    [Header("ID")]
    public int id;
    public EItemActiveType activeType = EItemActiveType.Default;

    [Header("Text")]
    public LocalizedString aName = new LocalizedString("Item_0000_Name");
    public LocalizedString aFlavorText = new LocalizedString("Item_0000_Flavor");

    [Header("Type")]
    public EItemType type = EItemType.Misc;
    public EItemRarity rarity = EItemRarity.Common;
    public EItemBehaviour itemBehaviour = EItemBehaviour.Default;
    public List<string> categories = new List<string>();
    // A bond artifact belongs to two categories at once.
    public bool isDual;
    public bool isExtraDamage;

    [Header("Price")]
    public int cost = 100;

    [Header("Visual")]
    public Sprite icon;
    public Sprite iconInWorld;
    public bool showMaxQuantity;

    [Header("Resource")]
    // The charm or stone tablet prefab spawned when the item is set in an inventory.
    public GameObject resourcePrefab;

    [Header("Restrictions")]
    public bool cannotBeReward;
    public bool cannotThrow;
    public bool cannotStoreInSubBag;
    public bool isDestroyedOnDiscard;

    public string Name => aName.ToString();
    public string Context => aFlavorText.ToString();

    public int IEntityID => id;

    /// <summary>
    /// The icon, or the database's empty icon when none is set.
    /// </summary>
    public Sprite Icon => icon ? icon : ItemDatabase.GetDummyIconSprite();

    /// <summary>
    /// The sprite a dropped item shows on the ground; the icon when no separate one is set.
    /// </summary>
    public Sprite IconInWorld => iconInWorld ? iconInWorld : Icon;
}
