using UnityEngine;

/// <summary>
/// One passive (talent) tree: the stats each point adds and the perks unlocked at 5, 10 and 20
/// points. Loaded by PassiveDatabase.
/// </summary>
[CreateAssetMenu(fileName = "New Passive", menuName = "Passive/Passive")]
public class PassiveEntity : ScriptableObject, ITooltip
{
    public ulong id;
    // Shown without being unlocked first.
    public bool isDefault = true;
    public LocalizedString aName = new LocalizedString("Passive_0000_Name");
    public LocalizedString aDescription = new LocalizedString("Passive_0000_Description");

    [Header("Stats")]
    // "ID/value" status strings, multiplied by the points spent.
    public string[] addStats = new string[0];

    [Header("Perks")]
    // Each holds a PassiveObjectMetadata.
    public GameObject lv5PerkPrefab;
    public GameObject lv10PerkPrefab;
    public GameObject lv20PerkPrefab;

    [Header("Visual")]
    public Sprite iconImage;
    public Color mainColor = Color.white;
    public Sprite add1ButtonImage;
    public Sprite add5ButtonImage;
    public Sprite addMinus1ButtonImage;
    public Sprite addMinus5ButtonImage;

    public string Name => aName.ToString();
    public string Context => aDescription.ToString();
}
