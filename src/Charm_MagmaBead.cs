/// <summary>
/// Declares a charm type that adds no members to Charm_StatusInstance.
/// </summary>
public class Charm_MagmaBead : Charm_StatusInstance
{
}
