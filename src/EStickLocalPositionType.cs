/// <summary>
/// A stuck object's offset is either fixed or a ratio of body size.
/// </summary>
public enum EStickLocalPositionType
{
    Fixed = 0,
    RelatedBodyRatio = 1,
}
