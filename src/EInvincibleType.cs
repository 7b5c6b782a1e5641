/// <summary>
/// Kind of invincibility: the normal kind or the one tied to falling.
/// </summary>
public enum EInvincibleType
{
    Normal = 0,
    Fall = 1,
}
