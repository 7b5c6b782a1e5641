using UnityEngine;

/// <summary>
/// Tooltip data of a quick slot skill that is neither magic, a charm nor a combo: the skill's name,
/// icon, effect lines and cooldown, read from the skill each time.
/// </summary>
public class ActiveSkillTooltipInstance : ITooltip
{
    public IActiveCasting Active { get; }

    public ActiveSkillTooltipInstance(IActiveCasting active)
    {
        Active = active;
    }

    public string Name => Active != null ? Active.GetNameString() : "";
    public string Context => Active != null ? Active.GetEffectString() : "";

    public Sprite Icon => Active != null ? Active.GetIcon() : null;
    public string EffectHeader => Active != null ? Active.GetEffectHeaderString() : "";
    public string EffectValue => Active != null ? Active.GetEffectValueString() : "";

    public float CooldownTime
    {
        get
        {
            return Active != null ? Active.GetCooldownTime(out _, 0, 0) : 0f;
        }
    }
}
