/*
 * Shows a HUD panel with the current lobby's name, host nickname and "Chapter" value, and hides it
 * while the connected player is in a dungeon. Connect subscribes to the player avatar's
 * dungeon-state event and to the LobbyManager's enter, create, data-update and leave events, then
 * fills the panel at once if a lobby already exists. Disconnect and OnDestroy remove those same
 * subscriptions. Entering or creating a lobby refreshes the text and activates the object, and
 * leaving deactivates it. Update adds a once-per-second HasLobby poll, and the language handler
 * rebuilds the text from the cached strings.
 */
using System.Text;
using HeathenEngineering.SteamworksIntegration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_HUDMultiplayerRoomViewer : MonoBehaviour, IUIBase, IUIPlayerSettable
{
    /// <summary>
    /// Set only when Connect finds a "SteamManager" singleton carrying a LobbyManager; while it is
    /// null, Update does no polling.
    /// </summary>
    private LobbyManager networkLobby;
    public TextMeshProUGUI infoText;
    private PlayerAvatar playerAvatar;
    /// <summary>
    /// Changing the alpha hides the panel without deactivating it, so lobby events and the Update
    /// poll keep running while the player is in a dungeon.
    /// </summary>
    public CanvasGroup canvasGroup;

    // Poll whether the current lobby is actually gone, in case no leave
    // event is raised locally.
    private float healCheckTimer;
    private const float HealCheckInterval = 1f;

    // How many consecutive polls must agree the lobby is gone before we
    // close the panel, so a single off-frame read does not close it.
    private int noLobbyTicks;
    private const int NoLobbyTicksToClose = 2;

    public LocalizedString roomNameString = new("UI_HUDMultiplayer_RoomName");
    public LocalizedString roomHostString = new("UI_HUDMultiplayer_RoomHost");
    public LocalizedString roomChapterString = new("UI_HUDMultiplayer_RoomChapter");

    /// <summary>
    /// Cached values kept so a language change can rebuild the text without querying the lobby
    /// again.
    /// </summary>
    public string roomName = "";
    public string roomHost = "";
    public string roomChapter = "";

    public bool IsOpened => gameObject.activeSelf;

    public bool CanBeSearchedByTypeHash => true;

    public void SetRoot(UIRoot parent) { }

    private void Update()
    {
        // No lobby → close ourselves so the panel disappears as soon as
        // the player leaves or the lobby is invalidated.
        if (networkLobby == null || !gameObject.activeSelf)
        {
            // Resetting here means a panel that is reopened starts its failure count from zero.
            noLobbyTicks = 0;
            return;
        }

        healCheckTimer += Time.deltaTime;
        if (healCheckTimer < HealCheckInterval)
        {
            return;
        }
        // The timer is set to zero rather than reduced by the interval, so any time beyond one
        // second is dropped.
        healCheckTimer = 0f;

        if (networkLobby.HasLobby)
        {
            noLobbyTicks = 0;
            return;
        }

        // With a 1 s interval and a threshold of 2, the panel closes on the second failed poll in
        // a row, about one to two seconds after the lobby disappears.
        noLobbyTicks++;
        if (noLobbyTicks >= NoLobbyTicksToClose)
        {
            noLobbyTicks = 0;
            Close();
        }
    }

    public void Open()
    {
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // Subscribed only while enabled, so this handler runs only while the panel object is
        // active.
        LocalizationManager.Instance.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void HandleLanguageChanged(string language)
    {
        StringBuilder stringBuilder = new();
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomNameString, roomName));
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomHostString, roomHost));
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomChapterString, roomChapter));
        // TrimEnd removes the newline that AppendLine adds after the last row.
        infoText.text = stringBuilder.ToString().TrimEnd();
    }

    private void OnDestroy()
    {
        if (playerAvatar != null)
        {
            // Repeats Disconnect's cleanup so the managers hold no handlers of a destroyed object
            // when Disconnect was not called.
            playerAvatar.OnChangedIsInDungeonClientside -= HandleIsInDungeonChanged;
            playerAvatar = null;
        }

        if (networkLobby != null)
        {
            networkLobby.evtEnterSuccess.RemoveListener(HandleEnterSuccess);
            networkLobby.evtCreated.RemoveListener(HandleCreate);
            networkLobby.evtDataUpdated.RemoveListener(HandleDataUpdated);
            networkLobby.evtLeave.RemoveListener(HandleLeave);
            networkLobby = null;
        }
    }

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.OnChangedIsInDungeonClientside += HandleIsInDungeonChanged;
        // Called once directly so the alpha matches the current dungeon state before any change
        // event fires.
        HandleIsInDungeonChanged(playerAvatar.isInDungeon);

        GameObject steamManager = SingletonObject.Find("SteamManager");
        // If the singleton object or the component is missing, no lobby listeners are added and
        // the panel relies on later events never arriving.
        if (steamManager && steamManager.TryGetComponent(out networkLobby))
        {
            networkLobby.evtEnterSuccess.AddListener(HandleEnterSuccess);
            networkLobby.evtCreated.AddListener(HandleCreate);
            networkLobby.evtDataUpdated.AddListener(HandleDataUpdated);
            networkLobby.evtLeave.AddListener(HandleLeave);
        }

        // A lobby joined before Connect raises no enter event here, so the current lobby is shown
        // directly.
        if (networkLobby && networkLobby.HasLobby)
        {
            HandleEnterSuccess(networkLobby.Lobby);
        }
    }

    public void Disconnect()
    {
        playerAvatar.OnChangedIsInDungeonClientside -= HandleIsInDungeonChanged;
        playerAvatar = null;

        if (networkLobby != null)
        {
            networkLobby.evtEnterSuccess.RemoveListener(HandleEnterSuccess);
            networkLobby.evtCreated.RemoveListener(HandleCreate);
            networkLobby.evtDataUpdated.RemoveListener(HandleDataUpdated);
            networkLobby.evtLeave.RemoveListener(HandleLeave);
            networkLobby = null;
        }
    }

    private void HandleIsInDungeonChanged(int isInDungeon)
    {
        // 0 shows the panel (alpha 1); any other value, such as 1, hides it (alpha 0).
        if (isInDungeon == 0)
        {
            canvasGroup.alpha = 1;
        }
        else
        {
            canvasGroup.alpha = 0;
        }
    }

    private void HandleCreate(LobbyData arg0)
    {
        UpdateRoomName(arg0);
        Open();
    }

    private void HandleEnterSuccess(LobbyData arg0)
    {
        UpdateRoomName(arg0);
        Open();
    }

    private void HandleDataUpdated(LobbyDataUpdateEventData data)
    {
        // Updates for any lobby other than the current one are ignored.
        if (data.lobby != networkLobby.Lobby)
        {
            return;
        }
        UpdateRoomName(data.lobby);
    }

    // When we leave the lobby, hide the panel.
    private void HandleLeave()
    {
        Close();
    }

    private void UpdateRoomName(LobbyData lobby)
    {
        roomName = lobby.Name;
        roomHost = lobby.Owner.user.Nickname;
        // Reads the lobby metadata stored under the key "Chapter".
        roomChapter = lobby["Chapter"];

        StringBuilder stringBuilder = new();
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomNameString, roomName));
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomHostString, roomHost));
        stringBuilder.AppendLine(string.Format("{0}: {1}", roomChapterString, roomChapter));
        infoText.text = stringBuilder.ToString().TrimEnd();
    }
}
