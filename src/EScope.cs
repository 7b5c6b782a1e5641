/// <summary>
/// The side of the network a timeline method runs on.
/// </summary>
public enum EScope
{
    All = 0,
    Server = 1,
    Client = 2,
}
