/// <summary>
/// Tone of an effect: none, neutral, positive, or negative.
/// </summary>
public enum EEffectType
{
    None = 0,
    Neutral = 1,
    Positive = 2,
    Negative = 3,
}
