/// <summary>
/// Names the four hard mode shard kinds, numbered 0 to 3.
/// </summary>
public enum EHardModeShardType
{
    Demon = 0,
    World = 1,
    Plan = 2,
    Temple = 3,
}
