/// <summary>
/// Status kinds: crowd control, or damage that continues over time.
/// </summary>
public enum EStatusControlType
{
    CrowdControl = 0,
    ContinousDamage = 1,
}
