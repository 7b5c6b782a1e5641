/*
 * Shows or hides a set of props on all clients depending on whether the observed player has
 * unlocked hard mode and reached main quest progress 5. The server re-checks this once per
 * updateTimer period and syncs it through isPropActive.
 */
using Mirror;
using UnityEngine;

public class HardModePropActivator : NetworkBehaviour
{
  [SyncVar(hook = nameof(OnPropActiveChanged))]
  public bool isPropActive;
  
  public GameObject[] props;

  public override void OnStartClient()
  {
    base.OnStartClient();
    // Applies the synced value on start so the props match the server state as soon as the client
    // spawns.
    OnPropActiveChanged(false, isPropActive);
  }

  public Timer updateTimer = new Timer(1);
  private void Update()
  {
    // SERVER ONLY
    if (!isServer) return;
    if (!updateTimer.Update(Time.deltaTime)) return;
    if (!GameCamera.Instance || !GameCamera.Instance.Observer) return;

    var isHardModeUnlocked = GameCamera.Instance.Observer.GetCustomStatUnsafe("HARDMODEUNLOCK") > 0;
    var isMainQuestDoneOnPlayer = GameCamera.Instance.Observer.localDataStorage.mainQuestProgress >= 5;

    if (isHardModeUnlocked && isMainQuestDoneOnPlayer)
      isPropActive = true;
    else
      isPropActive = false;
  }

  void OnPropActiveChanged(bool oldValue, bool newValue)
  {
    foreach (var prop in props)
    {
      prop.SetActive(newValue);
    }
  }
}
