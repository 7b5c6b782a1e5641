/// <summary>
/// Read-write flag on a unit for whether its hard pattern is active.
/// </summary>
public interface IHardPatternUnit
{
    bool HardPatternActivated { get; set; }
}
