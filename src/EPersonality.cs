/// <summary>
/// Five personality kinds, numbered 0 to 4 in declaration order.
/// </summary>
public enum EPersonality
{
    Gentle = 0,
    Rational = 1,
    Aggressive = 2,
    Exclusive = 3,
    Inclusive = 4,
}
