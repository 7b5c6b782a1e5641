/// <summary>
/// Trap that can be switched available or unavailable.
/// </summary>
public interface ITrap
{
    void SetAvailable(bool active);
}
