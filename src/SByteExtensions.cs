/// <summary>
/// sbyte counters used as nested flags (e.g. canBeTarget): a value of 0 or less reads as false.
/// </summary>
public static class SByteExtensions
{
    public static bool IsTrue(this sbyte value)
    {
        return value > 0;
    }

    public static bool IsFalse(this sbyte value)
    {
        return value <= 0;
    }
}
