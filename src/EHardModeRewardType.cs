/// <summary>
/// Kinds of hard mode reward: passive points or a statue instance.
/// </summary>
public enum EHardModeRewardType
{
    PassivePoint = 0,
    StatueInstance = 1,
}
