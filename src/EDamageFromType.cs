/// <summary>
/// Source of damage, as stored in kill records: attack, magic, trap, or None.
/// </summary>
public enum EDamageFromType
{
    None = 0,
    DirectAttack = 1,
    Magic = 2,
    Trap = 3,
}
