/*
 * Defines a damage-identity asset, made from the Combat/DamageId asset menu, that holds an icon,
 * an id string, a localized name and a category.
 */
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "New Damage ID", menuName = "Combat/DamageId")]
public class DamageIdEntity : ScriptableObject
{
    public Sprite icon;
    public string id = "Charm_XXXX";
    public LocalizedString aName = new LocalizedString("DamageId_XXXX_Name");

    public enum ECategory
    {
        Weapon,
        Magic,
        Charm,
        Ability,
        Unknown
    }

    public ECategory category = ECategory.Magic;
}
