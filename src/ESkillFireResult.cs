/// <summary>
/// Result of firing a skill: succeeded or failed.
/// </summary>
public enum ESkillFireResult
{
    Succeeded = 0,
    Failed = 1,
}
