public class SimpleTooltipObject : ITooltip
{
    public string Name => "";
    public string Context => "";
}
