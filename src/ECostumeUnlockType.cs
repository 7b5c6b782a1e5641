/// <summary>
/// Unlock state of a costume, from disabled through unlocking by purchase.
/// </summary>
public enum ECostumeUnlockType
{
    Disabled = 0,
    Default = 1,
    Locked = 2,
    Hidden = 3,
    Dungreed = 4,
    Purchase = 5,
}
