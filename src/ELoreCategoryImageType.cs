/// <summary>
/// Image style of a lore category.
/// </summary>
public enum ELoreCategoryImageType
{
    Normal = 0,
    MainQuest = 1,
    Tree = 2,
}
