using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The networked effect object a costume spawns while it is worn. Subclasses do the effect; the
/// base describes it for the costume panel.
/// </summary>
public class CostumeEquipEffect : NetworkBehaviour
{
    [Header("Description")]
    // One line per effect; keywords are converted by the panel.
    public LocalizedString[] effectStrings = new LocalizedString[0];

    public virtual IEnumerable<string> GetEffects()
    {
        foreach (var effect in effectStrings)
        {
            var text = effect.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                yield return text;
            }
        }
    }
}
