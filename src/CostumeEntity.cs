using UnityEngine;

/// <summary>
/// A playable costume: how it is unlocked, its starting weapon and items, the stats it grants
/// ("ID/value" status strings) and the items its first clears unlock.
/// </summary>
[CreateAssetMenu(fileName = "CostumeEntity", menuName = "Bratavex/CostumeEntity")]
public class CostumeEntity : ScriptableObject
{
    public string id = "";
    public LocalizedString aName = new LocalizedString();
    public Sprite icon;

    [Header("Unlock")]
    public ECostumeUnlockType costumeType = ECostumeUnlockType.Locked;
    // Steam app id of the DLC that unlocks a costume of the DLC type.
    public uint dlcAppId;

    [Header("Start")]
    public WeaponEntity defaultWeapon;
    public bool onlyCanUseDefaultWeapon;
    public ItemEntity[] startingItems = new ItemEntity[0];
    public string[] stats = new string[0];
    // Holds a CostumeEquipEffect spawned while the costume is worn.
    public GameObject networkEffectPrefab;

    [Header("Clear")]
    public ItemEntity[] clearUnlocks = new ItemEntity[0];
}
