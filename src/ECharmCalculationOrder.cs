/// <summary>
/// Charm calculation passes, with Pre lowest and Post highest in value.
/// </summary>
public enum ECharmCalculationOrder
{
    Pre = 0,
    Default = 1,
    Post = 2,
}
