/// <summary>
/// None is -1; the relations run 0 to 2.
/// </summary>
public enum ERelationBehaviour
{
    None = -1,
    Hostile = 0,
    Neutral = 1,
    Friendly = 2,
    // Another name for Hostile.
    Enemy = Hostile,
}
