/*
 * Pause menu. OnOpened freezes game time and sets the star icon and the multiplayer, hard-mode
 * info and give-up buttons from the current run state; OnClosed restores a time scale of 1.
 * Connect stores the local PlayerSpawner, which the open-time checks and GoToTitle both read.
 * Giveup lets only the host end the run for everyone after a confirmation. GoToTitle tears down
 * the network session and the Steam lobby, then either loads the title scene or flags a leave to
 * game over.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using HeathenEngineering.SteamworksIntegration;

public class UI_PausePanel : UIBase, IUIPlayerSettable
{
    public Animator animator;
    public Image starImage;

    public LocalizedString giveupMessage = new LocalizedString("UI_PausePanel_Giveup");
    public LocalizedString giveupOnlyHostMessage = new LocalizedString("UI_PausePanel_Giveup");
    public LocalizedString giveupNotAllowedMessage = new LocalizedString("UI_PausePanel_GiveupNotAllowed");
    public LocalizedString quitMessage = new LocalizedString("UI_PausePanel_Quit");
    
    [Header("Dynamice Button")]
    public GameObject multiplayerButton;
    public GameObject hardModeInfoButton;
    public GameObject giveupButton;

    /// <summary>
    /// Null until Connect and again after Disconnect; each read in this class checks it for null
    /// first.
    /// </summary>
    private PlayerSpawner spawner;

    public override void OnOpened()
    {
        base.OnOpened();
        
        if (animator)
        {
            // Rebind resets the animator, so the open animation starts from its initial state on
            // each open.
            animator.Rebind();    
        }

        if (GameTimeManager.Instance)
        {
            GameTimeManager.Instance.Pause();
        }

        // The star shows only while the connected avatar's custom stat is positive; with no
        // spawner it is hidden.
        if (spawner && spawner.PlayerAvatar.GetCustomStatUnsafe("RAYETSTARFRAGMENT") > 0)
        {
            SetStar(true);
        }
        else
        {
            SetStar(false);
        }

        // The multiplayer button needs the switch, a started run and more than one entry in
        // MultiplayerList; otherwise it is hidden.
        if (SwitchManager.GetDestinySwitch("EnableTowntreePortal", false))
        {
            if (DungeonManager.Instance
                && DungeonManager.Instance.isRunStarted 
                && PlayerSpawner.MultiplayerList.Count > 1)
            {
                multiplayerButton.SetActive(true);
            }
            else
            {
                multiplayerButton.SetActive(false);
            }    
        }
        else
        {
            multiplayerButton.SetActive(false);
        }

        if (hardModeInfoButton)
        {
            int hardModePoint = 0;
            if (DungeonManager.Instance)
            {
                hardModePoint = DungeonManager.Instance.CalculateCurrentHardModePoints();
            }
            
            // The info button shows only when hard-mode points are positive and the connected
            // avatar's isInDungeon is positive.
            if (hardModePoint > 0
                && spawner 
                && spawner.PlayerAvatar.isInDungeon > 0)
            {
                hardModeInfoButton.SetActive(true);
            }
            else
            {
                hardModeInfoButton.SetActive(false);
            }
        }

        if (giveupButton)
        {
            // 최초 입장(레벨 1에서 시작할 때)까지만 허용.
            giveupButton.SetActive(NetworkServer.active && BratavexNetworkAuthenticator.AccessDeny_InDungeon);
        }
    }
    
    public override void OnClosed()
    {
        base.OnClosed();
        
        if (GameTimeManager.Instance)
        {
            GameTimeManager.Instance.ResetTimeScaleTo1();
        }
    }
    
    public void Giveup()
    {
        // Clients get a message instead, because ending the run walks NetworkServer.connections,
        // which only the server holds.
        if (!NetworkServer.active)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(giveupOnlyHostMessage.ToString(), 3f);
            return;
        }

        if (!UIManager.Instance.IsGiveUpAllowed)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(giveupNotAllowedMessage.ToString(), 3f);
            return;
        }

        // 위험한 선택지이니까 예, 아니오 확인
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(giveupMessage.ToString(), () =>
        {
            // Set to false when any player is moving floors via the world map; in that case
            // confirming does nothing, the run goes on and the panel stays open.
            bool allAlive = true;

            // 포탈 안에 있는 플레이어가 있는지 확인하고 BlockQuit에 영향을 미치는거임(포탈 안에 있으니까 종료 불능 처리)
            try
            {
                foreach (var con in NetworkServer.connections)
                {
                    var identityOnServer = con.Value.identity;
                    if (identityOnServer)
                    {
                        var player = identityOnServer.GetComponent<PlayerAvatar>();
                        if (player && player.MovingFloorViaWorldmap)
                        {
                            allAlive = false;
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The exception is logged, and the decision then uses whatever allAlive held at
                // that point.
                Debug.LogError(e);
            }

            if (allAlive)
            {
                // 나가는 행동 취소 못하게끔 모니터링 시작
                if (DungeonManager.Instance)
                {
                    DungeonManager.Instance.NetworkisGiveUpRun = true;
                }
                
                // Every connection whose identity has a PlayerAvatar is killed, including the
                // host's own.
                foreach (var con in NetworkServer.connections)
                {
                    var identityOnServer = con.Value.identity;
                    if (identityOnServer)
                    {
                        var player = identityOnServer.GetComponent<PlayerAvatar>();
                        if (player)
                        {
                            // DieByGiveUp
                            player.Die();
                        }
                    }
                }
                
                // The panel closes only on the path where the players were killed.
                Close();
            }
        });
    }

    public void GoToTitle()
    {
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(quitMessage.ToString(), () =>
        {
            GameTimeManager.Instance.ResetTimeScaleTo1();

            BratavexNetworkManager hnm = BratavexNetworkManager.singleton as BratavexNetworkManager;

            // True only for a client whose avatar is in a dungeon; a host always gets false, so it
            // shuts down and loads the title scene.
            bool alive = !NetworkServer.active
                && spawner != null
                && spawner.PlayerAvatar != null
                && spawner.PlayerAvatar.isInDungeon > 0;

            hnm.requestSelfLeave = true;
            if (alive)
            {
                // A client leaving mid-dungeon clears the last Steam session and flags a leave to
                // game over instead of a shutdown, and it skips GoToTitleScene below.
                SteamInvitation.ClearLastSession();
                hnm.selfLeaveToGameOver = true;
            }
            else
            {
                hnm.MarkAsShuttingDown();
            }

            if (NetworkServer.active)
            {
                // A host stops both its server and client, while a client stops only its
                // connection.
                hnm.StopHost();   
            }
            else
            {
                hnm.StopClient();
            }

            var steamManager = SingletonObject.Find("SteamManager");
            if (steamManager && steamManager.TryGetComponent<LobbyManager>(out var lobbyManager))
            {
                // The lobby owner kicks every other member before leaving; the id comparison skips
                // the local user.
                if (lobbyManager.IsPlayerOwner)
                {
                    foreach (var item in lobbyManager.Members)
                    {
                        if (item.user.id != UserData.Me.id)
                        {
                            Debug.Log($"Kick {item.user.Nickname}");
                            item.Kick();
                        }
                    }
                }

                if (lobbyManager.HasLobby)
                {
                    lobbyManager.Leave();
                }
            }
            
            // Only leavers for whom alive is false load the title scene directly here.
            if (!alive)
            {
                hnm.GoToTitleScene();
            }

        }, null, false);
    }

    public void GoToDesktop()
    {
        // Quits right away with no confirmation, unlike GoToTitle.
        Application.Quit();
    }

    public void SetStar(bool value)
    {
        if (starImage)
        {
            starImage.gameObject.SetActive(value);
        }
    }
    
    public void Connect(GameObject playerObject)
    {
        // If the object has no PlayerSpawner, spawner stays null and the open-time checks treat it
        // as having no player.
        spawner = playerObject.GetComponent<PlayerSpawner>();
    }

    public void Disconnect()
    {
        spawner = null;
    }
}
