using UnityEngine;

/// <summary>
/// An effect HUD icon by id: the prefab (holding a UI_EffectHUD_Basic) the player's effect HUD
/// shows for it.
/// </summary>
[CreateAssetMenu(fileName = "EffectHUDEntity", menuName = "Bratavex/EffectHUDEntity")]
public class EffectHUDEntity : ScriptableObject
{
    public string id = "";
    public GameObject hudPrefab;
}
