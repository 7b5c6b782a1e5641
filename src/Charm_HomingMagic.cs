/// <summary>
/// Adds no members of its own, so all its behaviour comes from Charm_StatusInstance.
/// </summary>
public class Charm_HomingMagic : Charm_StatusInstance
{
}
