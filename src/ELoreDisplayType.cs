/// <summary>
/// How lore is shown: as plain text or as an image prefab.
/// </summary>
public enum ELoreDisplayType
{
    Text = 0,
    ImagePrefab = 1,
}
