/*
 * Spawns a notification element for each combo-effect message that the connected player's
 * GridInventory raises on the client. Connect subscribes and caches the avatar. Disconnect
 * unsubscribes and clears both, so it must follow a Connect.
 */
using UnityEngine;

public class UI_ComboEffectNoti : UIBase, IUIPlayerSettable
{
    public RectTransform elementParent;
    public UI_ComboEffectNotiElement elementPrefab;
    private GridInventory inventory;
    private UnitAvatar avatar;

    public void Connect(GameObject playerObject)
    {
        inventory = playerObject.GetComponent<GridInventory>();
        inventory.OnComboEffectMessageReceivedClientside += OnComboEffectMessageReceived;
        avatar = playerObject.GetComponent<UnitAvatar>();
    }

    public void Disconnect()
    {
        inventory.OnComboEffectMessageReceivedClientside -= OnComboEffectMessageReceived;
        inventory = null;
        avatar = null;
    }

    private void OnComboEffectMessageReceived(string arg1, int arg2)
    {
        // Elements are not tracked here; each one removes itself after its own countdown.
        var element = Instantiate(elementPrefab, elementParent);
        element.Initialize(avatar, arg1, arg2);
    }
}
