/// <summary>
/// Adds nothing to Miracle, so it behaves exactly like the base class.
/// </summary>
public class Miracle_Overheat : Miracle
{
}
