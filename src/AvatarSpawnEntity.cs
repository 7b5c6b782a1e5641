using UnityEngine;

/// <summary>
/// A kind of monster that spawners place: the unit prefabs it picks from, its faction, icon and
/// super armor, its appearance effect, and the names and greetings a monster with a social id may
/// get. Found by id.
/// </summary>
[CreateAssetMenu(fileName = "AvatarSpawnEntity", menuName = "Bratavex/AvatarSpawnEntity")]
public class AvatarSpawnEntity : ScriptableObject
{
    public string id = "";
    public Sprite icon;
    public Faction faction;

    [Header("Spawn")]
    // Unit prefabs (each holds a UnitAvatar); Spawn takes one by index.
    public GameObject[] spawnTargets = new GameObject[0];
    // Percent of max HP given as super armor.
    public int superArmorPercent;
    public AvatarSpawn_Apperance apperance;

    [Header("Social")]
    public bool canHaveSocialId;
    public LocalizedString[] randomNames = new LocalizedString[0];
    public LocalizedString[] randomAggressiveGreetings = new LocalizedString[0];

    /// <summary>
    /// Makes the unit of spawnTargets[index] at position (under parent when given) and puts it in
    /// this entity's faction. The caller spawns it on the network and, with useApperance, plays the
    /// appearance effect on it.
    /// </summary>
    public UnitAvatar Spawn(int index, Vector3 position, Transform parent, bool useApperance = false)
    {
        GameObject prefab = spawnTargets[Mathf.Clamp(index, 0, spawnTargets.Length - 1)];
        GameObject instance = parent ? Instantiate(prefab, position, Quaternion.identity, parent) : Instantiate(prefab, position, Quaternion.identity);
        UnitAvatar unit = instance.GetComponent<UnitAvatar>();
        if (faction)
        {
            unit.ChangeFaction(faction.name);
        }
        return unit;
    }
}
