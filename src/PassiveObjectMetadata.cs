using UnityEngine;

/// <summary>
/// Describes a passive perk: the icon and effect text the passive panels show. Sits on the perk
/// prefab, which is spawned for a player while the perk is active.
/// </summary>
public class PassiveObjectMetadata : MonoBehaviour
{
    public Sprite icon;
    public LocalizedString effectString = new LocalizedString("");

    public virtual string GetEffectString()
    {
        return KeywordDatabase.Convert(effectString.ToString(), false, true, true);
    }
}
