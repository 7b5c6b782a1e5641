using UnityEngine;

/// <summary>
/// A named NPC identity: the avatar it uses and what its AI is set up with when it spawns (faction,
/// personality, role conversation, merchant kind, money and items). Found by asset name.
/// </summary>
[CreateAssetMenu(fileName = "SocialIDEntity", menuName = "Bratavex/SocialIDEntity")]
public class SocialIDEntity : ScriptableObject
{
    public LocalizedString aName = new LocalizedString();
    public GameObject avatarPrefab;
    public Faction startingFaction;

    [Header("AI")]
    public EPersonality personality;
    public EFactionAlignment alignment;
    public RoleGraph npcRole;
    public bool overridePeacrfulAIType;
    public EPeacefulAITYpe peacefulAIType;

    [Header("Merchant")]
    public EProceduralMerchantType proceduralMerchantType;
    public int startingMoney;
    public ItemMetadata[] startingItems = new ItemMetadata[0];
}
