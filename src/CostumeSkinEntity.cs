using UnityEngine;

/// <summary>
/// One look of a costume. Each costume has one default skin (the first one marked isDefault);
/// purchasable skins are owned once "SkinPurchased_&lt;skinID&gt;" is set in the profile.
/// </summary>
[CreateAssetMenu(fileName = "CostumeSkinEntity", menuName = "Bratavex/CostumeSkinEntity")]
public class CostumeSkinEntity : ScriptableObject
{
    public enum ECostumeUnlockType
    {
        Free,
        Purchase,
        Locked
    }

    public string skinID = "";
    public string costumeID = "";
    public bool isDefault;
    public ECostumeUnlockType unlockType = ECostumeUnlockType.Free;
    public Sprite icon;
    // The avatar look (holds the Animator2D_Basic the skin plays).
    public GameObject skinPrefab;
}
