/*
 * Lists every spawned multiplayer player as an icon while the panel is open. The whole list is
 * rebuilt on open and whenever the server reports a disconnected client, and the icons are
 * destroyed on close. Connect should run first so the local player's spawner is known and its own
 * entry can be marked; Disconnect removes the event subscription. The first icon whose player-info
 * button is active becomes the default selection.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using System.Collections.Generic;
using UnityEngine;


public class UI_MultiplayerUserListPanel : UIBase, IUIPlayerSettable
{
    public RectTransform contentsZone;
    public UI_MultiplayerInDungeonUserIcon user;

    private PlayerSpawner mySpawner;
    List<UI_MultiplayerInDungeonUserIcon> userIcons = new List<UI_MultiplayerInDungeonUserIcon>();

    public void Connect(GameObject playerObject)
    {
        mySpawner = playerObject.GetComponent<PlayerSpawner>();
        NetworkServer.OnDisconnectedEvent += OnServerDisconnected;
    }

    public void Disconnect()
    {
        mySpawner = null;
        NetworkServer.OnDisconnectedEvent -= OnServerDisconnected;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        UpdateUserList();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        Clear();
    }

    private void OnServerDisconnected(NetworkConnectionToClient client)
    {
        UpdateUserList();
    }

    private void UpdateUserList()
    {
        // Clearing before the open check means a disconnect while the panel is closed still leaves
        // no stale icons.
        Clear();

        if(!IsOpened)
        {
            return;
        }

        // Reset so that the first eligible icon of this rebuild is chosen, not one from the
        // destroyed list.
        defaultSelectable = null;
        foreach(var spawner in PlayerSpawner.MultiplayerList)
        {
            if (spawner != null)
            {
                UI_MultiplayerInDungeonUserIcon uiClone = Instantiate(user, contentsZone);
                var navi = uiClone.GetComponent<UI_MultiplayerInDungeonUserIcon>();
                // A player with no cached avatar gets the dictionary's default value. The last
                // flag marks the local player's own entry.
                navi.SetUser(this, spawner, ScreenFader.Instance.avatars.GetValueOrDefault(spawner.steamID), spawner.isHost, spawner == mySpawner);
                userIcons.Add(navi);

                if (!defaultSelectable && navi.showPlayerInfoButton.activeSelf)
                {
                    defaultSelectable = navi.showPlayerInfoButton;
                }
            }
        }
    }

    private void Clear()
    {
        foreach (var user in userIcons)
        {
            // Unity's bool check skips icons that were already destroyed elsewhere.
            if (user)
            {
                Destroy(user.gameObject);
            }
        }
        userIcons.Clear();
    }
}
