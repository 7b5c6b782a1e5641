/// <summary>
/// Decides whether a unit may keep moving or must stop while attacking.
/// </summary>
public enum EControlTypeWhenAttacking
{
    Move = 0,
    Stop = 1,
}
