using UnityEngine;

/// <summary>
/// Town prop whose interaction opens the multiplayer panel (create, search and join a lobby; the
/// host enters MultiZone from it).
/// </summary>
public class MultiplayerOpenObject : MonoBehaviour
{
    public void OpenUI(GameObject actor)
    {
        UIManager.Instance.GetElement<UI_MultiplayerPanel>().Open();
    }
}
