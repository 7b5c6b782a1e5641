/// <summary>
/// Which action grants invincibility: dodge, counter, parry, or none.
/// </summary>
public enum EDodgeInvincibleType
{
    None = 0,
    Dodge = 1,
    Counter = 2,
    Parry = 3,
}
