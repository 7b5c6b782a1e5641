/// <summary>
/// Image style of a lore category.
/// </summary>
public enum ELoreCategoryImageType
{
    Normal = 0,
    MainQuest = 1,
    Tree = 2,
    /// <summary>
    /// No image of its own; shown like Normal.
    /// </summary>
    Empty = 3,
}
