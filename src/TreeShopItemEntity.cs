using UnityEngine;

/// <summary>
/// An item of the tree shop (destiny inscriptions): bought with sapphires between runs, up to
/// maxQuantity times, each purchase adding its starting money and stats to later runs. Loaded by
/// TreeShopItemDatabase.
/// </summary>
[CreateAssetMenu(fileName = "New TreeShopItem", menuName = "Item/TreeShopItem")]
public class TreeShopItemEntity : ScriptableObject
{
    public enum EGroup
    {
        Default,
        // Owned without a purchase once autoSwitchName is on (or when it is empty).
        Auto,
        Boss,
    }

    public int id;
    public bool isEnabled = true;
    public EGroup group = EGroup.Default;
    public string autoSwitchName = "";

    [Header("Shop")]
    public LocalizedString aName = new LocalizedString("TreeShopItem_0000_Name");
    public Sprite icon;
    public int cost = 100;
    public int maxQuantity = 1;

    [Header("Effect (per purchase)")]
    public int startingMoney;
    // "ID/value" status strings.
    public string[] stats = new string[0];

    public string Name => aName.ToString();
}
