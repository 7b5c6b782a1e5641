/// <summary>
/// Subclass of Unit_Duelist with an empty body, so it behaves exactly like its base.
/// </summary>
public class Unit_Duelist_Shield : Unit_Duelist
{
}
