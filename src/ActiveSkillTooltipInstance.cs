public class ActiveSkillTooltipInstance : ITooltip
{
    public string Name => "";
    public string Context => "";
}
