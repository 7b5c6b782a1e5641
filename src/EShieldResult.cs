/// <summary>
/// What happened to a shield: it was added, removed, or damaged.
/// </summary>
public enum EShieldResult
{
    Add = 0,
    Remove = 1,
    Damaged = 2,
}
