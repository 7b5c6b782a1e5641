/// <summary>
/// Charm check of whether its dependency holds for a requesting charm.
/// </summary>
public interface IDependencyConditionCharm
{
    bool IsDependencyValid(Charm_Basic request);
}
