/*
 * Attaches buff-added and buff-removed handlers to the connected player's PlayerAvatar and
 * detaches them on Disconnect. If the object has no PlayerAvatar, the field stays null, Connect
 * subscribes nothing and Disconnect returns early.
 */
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

public class UI_PlayerBuffHUD : UIBase, IUIPlayerSettable
{
    Dictionary<CharacterBuff, UI_BuffHUD> instantiatedHUDs = new Dictionary<CharacterBuff, UI_BuffHUD>();

    UnitAvatar playerAvatar;

    public UI_BuffHUD buffHudPrefab;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        if (!playerAvatar)
            return;

        playerAvatar.OnAddedBuff += OnAddedBuff;
        playerAvatar.OnRemovedBuff += OnRemovedBuff;
    }
    public void Disconnect()
    {

        if (!playerAvatar)
            return;

        playerAvatar.OnAddedBuff -= OnAddedBuff;
        playerAvatar.OnRemovedBuff -= OnRemovedBuff;
        playerAvatar = null;
    }

    void OnAddedBuff(CharacterBuff buff)
    {

    }
    void OnRemovedBuff(CharacterBuff buff)
    {

    }
}
