/// <summary>
/// Names of the custom stats that charms and combo effects attach to a unit and read back with
/// GetCustomStatUnsafe.
/// </summary>
public static class CAttacher
{
    // While above 0, flame swords left on the ground fly back to their owner.
    public const string Stat_FlameSwordReturn = "FLAMESWORDRETURN";
}
