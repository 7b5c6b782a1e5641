/// <summary>
/// Lets an object connect itself to an active skill.
/// </summary>
public interface ISkillAttachable
{
    void Connect(ActiveSkill skill);
}
