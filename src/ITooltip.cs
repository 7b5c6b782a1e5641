/// <summary>
/// Tooltip source that supplies a name and a context text.
/// </summary>
public interface ITooltip
{
    string Name { get; }
    string Context { get; }
}
