using UnityEngine;

/// <summary>
/// A faction asset (Resources/Faction). Units refer to their faction by the asset's name; aName
/// is the name shown to the player.
/// </summary>
[CreateAssetMenu(fileName = "Faction", menuName = "Combat/Faction")]
public class Faction : ScriptableObject
{
    public LocalizedString aName = new LocalizedString("Faction_XXXX_Name");
}
