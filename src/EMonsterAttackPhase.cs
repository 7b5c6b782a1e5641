/// <summary>
/// Monster attack phases in order of use; None at -1 means no attack.
/// </summary>
public enum EMonsterAttackPhase
{
    None = -1,
    Ready = 0,
    Fire = 1,
    EndOfAttack = 2,
}
