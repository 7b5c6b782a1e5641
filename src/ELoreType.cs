/// <summary>
/// Kind of lore entry.
/// </summary>
public enum ELoreType
{
    Prop = 0,
    Monologue = 1,
    /// <summary>
    /// The prop itself speaks the lore; the same value as Prop.
    /// </summary>
    Dialog = Prop,
}
