/*
 * Random id for an object; the setter carries Mirror's server-only attribute.
 */
using Mirror;

public interface IRandomID
{
    int RandomID { get; }

    [Server]
    void SetRandomID(int id);
}
