/*
 * Forwards Connect and Disconnect to each direct child, so every direct child must carry an
 * IUIPlayerSettable component.
 */
using UnityEngine;

public class UI_PlayerSetterContauner : UIBase  , IUIPlayerSettable
{
    public void Connect(GameObject playerObject)
    {
        foreach (Transform child in transform)
        {
            child.GetComponent<IUIPlayerSettable>().Connect(playerObject);
        }
    }
    public void Disconnect()
    {
        foreach (Transform child in transform)
        {
            child.GetComponent<IUIPlayerSettable>().Disconnect();
        }
    }
}
