/*
 * UI part that connects to a player object and later disconnects.
 */
using UnityEngine;

public interface IUIPlayerSettable
{
    void Connect(GameObject playerObject);
    void Disconnect();
}
