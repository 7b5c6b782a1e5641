/// <summary>
/// Turns power on or off from a lever.
/// </summary>
public interface IPower
{
    void SetPowerByLever(bool value);
}
