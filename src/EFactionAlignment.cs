/// <summary>
/// Faction alignment in three steps: Good, Neutral and Evil.
/// </summary>
public enum EFactionAlignment
{
    Good = 0,
    Neutral = 1,
    Evil = 2,
}
