/// <summary>
/// Secondary weapon function: reload, charge attack or block; None is -1.
/// </summary>
public enum EWeaponSecondFunctionType
{
    None = -1,
    Reload = 0,
    ChargeAttack = 1,
    Block = 2,
}
