/// <summary>
/// Callback that receives an active skill once it is created.
/// </summary>
public interface ISkillCreatedCallback
{
    void OnSkillCreated(ActiveSkill skill);
}
