/// <summary>
/// Effectiveness grades ordered upward: Weak 0, None 1, Effective 2.
/// </summary>
public enum EEffectivenessType
{
    Weak = 0,
    None = 1,
    Effective = 2,
}
