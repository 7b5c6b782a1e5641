public class AbilityTooltip : ITooltip
{
    public string Name => "";
    public string Context => "";
}
