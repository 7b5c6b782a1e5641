/// <summary>
/// Outcome of applying damage: success, or which of four reasons made it fail.
/// </summary>
public enum EApplyDamageResult
{
    Success = 0,
    Fail_Absolute = 1,
    Fail_Block = 2,
    Fail_Dodge = 3,
    Fail_Pass = 4,
}
