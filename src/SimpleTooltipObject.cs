/// <summary>
/// Tooltip data made of two ready strings (a name, which may be empty, and the text).
/// </summary>
public class SimpleTooltipObject : ITooltip
{
    private readonly string name;
    private readonly string context;

    public SimpleTooltipObject(string name, string context)
    {
        this.name = name ?? "";
        this.context = context ?? "";
    }

    public string Name => name;
    public string Context => context;
}
