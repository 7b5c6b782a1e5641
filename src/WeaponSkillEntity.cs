using UnityEngine;

/// <summary>
/// A weapon skill a weapon-skill charm grants: the sub-action prefab it runs, its cost and cooldown,
/// and the weapon type it belongs to.
/// </summary>
[CreateAssetMenu(fileName = "WeaponSkillEntity", menuName = "Bratavex/WeaponSkillEntity")]
public class WeaponSkillEntity : ScriptableObject
{
    public LocalizedString aName = new LocalizedString();
    public string Name => aName.ToString();
    public Sprite icon;
    public EWeaponType weaponType;

    // Holds a WeaponSkillSubAction.
    public GameObject skillPrefab;
    public int cost = 10;
    public float cooldownTime = 1f;
}
