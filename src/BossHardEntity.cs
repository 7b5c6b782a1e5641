using UnityEngine;

/// <summary>
/// A hard variant of a boss fight, found by its asset name: status effects (status ids such as
/// "FINAL_DAMAGE/20") applied to the boss on spawn.
/// </summary>
[CreateAssetMenu(fileName = "BossHardEntity", menuName = "Bratavex/BossHardEntity")]
public class BossHardEntity : ScriptableObject
{
    public string[] effects = new string[0];
}
