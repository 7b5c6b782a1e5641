/// <summary>
/// Lists the ways an active skill is acquired; Skill is the only value.
/// </summary>
public enum EActiveSkillAcquireType
{
    Skill = 0,
}
