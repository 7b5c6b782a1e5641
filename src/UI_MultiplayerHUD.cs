/*
 * Keeps the HUD's list of other players in step with both spawned network players and Steam lobby
 * membership. Connect stores the local spawner and subscribes to the LobbyManager events;
 * Disconnect removes those listeners and destroys the placeholder rows. Lobby events create or
 * destroy UI_MultiplayerHPBar_Steam placeholders keyed by Steam ID in fakeHPBars. On each rematch
 * timer tick, Update moves each remote spawner's real HP bar into contentsZone and hides the
 * placeholder for any Steam ID that has such a bar. Update does nothing until Connect has set
 * mySpawner.
 */
using HeathenEngineering.SteamworksIntegration;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayerHUD : UIBase, IUIPlayerSettable
{
    public RectTransform contentsZone;
    /// <summary>
    /// Filled in LoadSteamUser and read by Update to label real bars. It is cleared only in
    /// Disconnect, so it survives lobby clears.
    /// </summary>
    public Dictionary<ulong, string> avatarNicknames = new Dictionary<ulong, string>();

    LobbyManager networkLobby;

    Timer rematchUserTimer = new Timer(4f);

    /// <summary>
    /// Counts rematch ticks, and even values trigger the name and avatar refresh, so profiles
    /// update on every second tick.
    /// </summary>
    int timerTick = 0;

    PlayerSpawner mySpawner;

    private void Update()
    {
        if (!mySpawner)
        {
            return;
        }

        if (rematchUserTimer.Update(Time.deltaTime))
        {
            timerTick++;

            // A lost lobby must persist for NoLobbyTicksToClear consecutive ticks (2) before
            // placeholders are cleared. Any tick with a lobby resets the count.
            if (networkLobby == null || !networkLobby.HasLobby)
            {
                noLobbyTicks++;
                if (noLobbyTicks >= NoLobbyTicksToClear)
                {
                    if (fakeHPBars.Count > 0)
                    {
                        ClearSteamUsers();
                    }
                }
            }
            else noLobbyTicks = 0;

            // Rebuilt each tick to hold the Steam IDs that have both a placeholder and a real
            // spawner bar, so the second loop skips them.
            steamIDList.Clear();

            foreach (var spawner in PlayerSpawner.MultiplayerList)
            {
                if (spawner == mySpawner) continue;
                if (!spawner) continue;
                if (!spawner.HPBarObject) continue;

                // SetParent keeps the world transform by default, which can alter localScale, so
                // scale is reset to one after reparenting.
                if (spawner.HPBarObject && spawner.HPBarObject.transform.parent != contentsZone)
                {
                    spawner.HPBarObject.transform.SetParent(contentsZone);
                    spawner.HPBarObject.transform.localScale = Vector3.one;
                    spawner.HPBarObject.gameObject.SetActive(true);
                    if (spawner.WorldUserName)
                    {
                        spawner.WorldUserName.gameObject.SetActive(true);
                    }
                }
                if (fakeHPBars.TryGetValue(spawner.steamID, out var hpBar))
                {
                    if (hpBar.gameObject.activeSelf)
                    {
                        hpBar.gameObject.SetActive(false);
                    }
                    steamIDList.Add(spawner.steamID);
                }



                if (timerTick % 2 == 0)
                {
                    // GetValueOrDefault yields null for unknown IDs. SetSteamProfile then shows
                    // only the player's name source and keeps the old face.
                    spawner.HPBarObject.SetSteamProfile(avatarNicknames.GetValueOrDefault(spawner.steamID), ScreenFader.Instance.avatars.GetValueOrDefault(spawner.steamID));
                    if (spawner.WorldUserName)
                    {
                        spawner.WorldUserName.text = spawner.PlayerAvatar.Name;
                    }
                }
            }

            // Placeholders whose Steam ID matched no spawner this tick are shown again, so a
            // player whose spawner disappears falls back to the placeholder row.
            foreach (var fakeHp in fakeHPBars)
            {
                if (steamIDList.Contains(fakeHp.Key)) continue;

                if (fakeHp.Value && !fakeHp.Value.gameObject.activeSelf)
                {
                    fakeHp.Value.gameObject.SetActive(true);
                }
                if (timerTick % 2 == 0)
                {
                    fakeHp.Value.SetAvatar(ScreenFader.Instance.avatars.GetValueOrDefault(fakeHp.Key));
                }
            }
        }
    }

    public void Connect(GameObject playerObject)
    {
        mySpawner = playerObject.GetComponent<PlayerSpawner>();

        // If SteamManager or its LobbyManager is absent, networkLobby stays null, and Update
        // counts each tick toward clearing placeholders.
        GameObject NetworkLobbyObject = SingletonObject.Find("SteamManager");
        if (NetworkLobbyObject)
        {
            if (NetworkLobbyObject.TryGetComponent(out networkLobby))
            {
                networkLobby.evtEnterSuccess.AddListener(OnEnterSuccess);
                networkLobby.evtCreated.AddListener(OnEnterSuccess);
                networkLobby.evtUserJoined.AddListener(LoadSteamUser);
                networkLobby.evtUserLeft.AddListener(RemoveSteamUser);
                networkLobby.evtLeave.AddListener(ClearSteamUsers);

                // Members already in the lobby when Connect runs are loaded directly, since their
                // join events have already passed.
                if (networkLobby.HasLobby)
                {
                    foreach (var member in networkLobby.Lobby.Members)
                    {
                        LoadSteamUser(member.user);
                    }
                }
            }
        }
    }

    public void Disconnect()
    {
        mySpawner = null;

        if (networkLobby)
        {
            networkLobby.evtEnterSuccess.RemoveListener(OnEnterSuccess);
            networkLobby.evtCreated.RemoveListener(OnEnterSuccess);
            networkLobby.evtUserJoined.RemoveListener(LoadSteamUser);
            networkLobby.evtUserLeft.RemoveListener(RemoveSteamUser);
            networkLobby.evtLeave.RemoveListener(ClearSteamUsers);
        }
        avatarNicknames.Clear();
        foreach (var fakeHp in fakeHPBars)
        {
            if (!fakeHp.Value) continue;
            Destroy(fakeHp.Value.gameObject);
        }
        fakeHPBars.Clear();
        networkLobby = null;
    }

    void OnEnterSuccess(LobbyData arg0)
    {
        // Clearing first makes the rows match exactly the member list of the lobby just entered or
        // created.
        ClearSteamUsers();
        foreach (var member in arg0.Members)
        {
            LoadSteamUser(member.user);
        }
    }

    Dictionary<ulong, UI_MultiplayerHPBar_Steam> fakeHPBars = new Dictionary<ulong, UI_MultiplayerHPBar_Steam>();
    HashSet<ulong> steamIDList = new HashSet<ulong>();
    public UI_MultiplayerHPBar_Steam hpBarPrefab = default;

    void LoadSteamUser(UserData user)
    {
        // The local user never gets a placeholder row.
        if (UserData.Me.Equals(user)) return;
        avatarNicknames[user.SteamId] = user.Nickname;
        var hpBar = Instantiate(hpBarPrefab, contentsZone);
        hpBar.SetNickname(user.Nickname);
        fakeHPBars[user.SteamId] = hpBar;

        // The new placeholder starts hidden only if a remote spawner with the same Steam ID
        // already has an active bar inside contentsZone.
        bool found = false;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner) continue;
            if (spawner == mySpawner) continue;

            if (spawner.steamID == user.SteamId)
            {
                if (spawner.HPBarObject && spawner.HPBarObject.transform.parent == contentsZone)
                {
                    if (spawner.HPBarObject.gameObject.activeSelf)
                    {
                        found = true;
                    }
                }
            }
        }
        if (found)
        {
            hpBar.gameObject.SetActive(false);
        }
    }

    void RemoveSteamUser(UserLobbyLeaveData arg0)
    {
        // An unknown Steam ID is ignored.
        if (fakeHPBars.TryGetValue(arg0.user.SteamId, out var fakeHp))
        {
            if (fakeHp) Destroy(fakeHp.gameObject);
            fakeHPBars.Remove(arg0.user.SteamId);
        }
    }

    void ClearSteamUsers()
    {
        foreach (var fakeHp in fakeHPBars)
        {
            if (!fakeHp.Value) continue;
            Destroy(fakeHp.Value.gameObject);
        }
        fakeHPBars.Clear();
    }

    const int NoLobbyTicksToClear = 2;
    int noLobbyTicks = 0;
}
