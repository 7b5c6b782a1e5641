/// <summary>
/// Result of equipping a farm ability: success, no free slot, or system failure.
/// </summary>
public enum EFarmAbilityEquipResult
{
    Success = 0,
    Fail_MaxSlot = 1,
    Fail_System = 2,
}
