/// <summary>
/// Kind of lore entry.
/// </summary>
public enum ELoreType
{
    Prop = 0,
    Monologue = 1,
}
