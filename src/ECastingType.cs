/// <summary>
/// Separates casting that fires at once from casting that charges first.
/// </summary>
public enum ECastingType
{
    SingleShot = 0,
    Charge = 1,
}
