/// <summary>
/// Result of a skill-use check: two kinds of success and four failure reasons.
/// </summary>
public enum ECanUseSkillResult
{
    Succeeded = 0,
    Succeeded_SequenceAction = 1,
    Failed_Common = 2,
    Failed_NotEnoughMana = 3,
    Failed_Town = 4,
    Failed_NotYet = 5,
}
