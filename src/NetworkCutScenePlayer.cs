/*
 * Starts a networked cut scene when a player enters one of its trigger rectangles or a named
 * switch turns on, provided its play switch is still off. It then plays the named cut-scene graph
 * node by node on the server and mirrors each node on remote clients. The server checks these
 * conditions in Update on a timer. PlayCutScene marks the cut scene as played, sets isPlaying and
 * starts the server coroutine, which sends each node's guid by RPC so that non-host clients look
 * the node up and run it themselves. The isPlaying SyncVar hook hides the HUD, opens the letterbox
 * and blocks input on clients, and undoes all of this when play ends. Export and Import save the
 * trigger and switch settings as XML.
 */
using System.Collections;
using System.Xml.Linq;
using Mirror;
using UnityEngine;

public class NetworkCutScenePlayer : NetworkBehaviour, IXml
{
    [Header("Cut Scene Area")]
    public bool collideToPlay = true;
    /// <summary>
    /// Corners of the main trigger rectangle, relative to this object's position: left-bottom and
    /// right-top. The defaults span 40 by 4 units centred on the object.
    /// </summary>
    public Vector2 cutSceneAreaLB = new Vector2(-20f, -2f);
    public Vector2 cutSceneAreaRT = new Vector2(20f, 2f);

    [Header("Additional Cut Scene Area")]
    public Vector2[] additionalCutSceneAreaLB = new Vector2[0];
    public Vector2[] additionalCutSceneAreaRT = new Vector2[0];

    public string switchToPlayName = "";

    [Header("Play related switch")]
    public bool switchToPlay = false;

    /// <summary>
    /// The node the server is running. Update ticks it and SkipRequest forwards skips to it; it is
    /// null between cut scenes.
    /// </summary>
    private CutSceneNode currentNode;

    [Header("Cut Scene (Serverside)")]
    [SyncVar]
    public string graphName = "";

    [Header("Cut Scene (Clientside)")]
    private CutSceneNode currentPlayingNodeInNonHost;
    private Coroutine currentPlayingNodeInNonHostCoroutine;

    [Header("Letterbox & Play state")]
    [SyncVar]
    public string playSwitchName = "ScenarioCutScenePlayed_";
    [SyncVar(hook = "HookIsPlayingValue")]
    public bool isPlaying = false;
    /// <summary>
    /// Records whether this client applied the letterbox UI, so that the hook and OnDestroy restore
    /// the UI only once, and only after it was applied.
    /// </summary>
    bool playingLetterBoxTurnedOn = false;
    bool isPlayedWithoutSwitch = false;

    public bool destroyAfterCutScene = false;

    /// <summary>
    /// Throttles the server's start checks: switches and player areas are only tested on frames
    /// when this timer reports true.
    /// </summary>
    public Timer playCheckTimer = new Timer(0.2f);
    /// <summary>
    /// Set to the instance the server is playing. It is cleared when play ends or when the graph is
    /// not found.
    /// </summary>
    public static NetworkCutScenePlayer CurrentPlayingServerside { get; private set; }

    /// <summary>
    /// Inclusive bounds test, using only x and y, against the main rectangle first and then each
    /// paired extra rectangle. For example, with the object at (10,0) and the default corners, x
    /// from -10 to 30 and y from -2 to 2 count as inside.
    /// </summary>
    private bool IsPlayerInCutSceneArea(Vector3 playerPosition)
    {
        if (playerPosition.x >= transform.position.x + cutSceneAreaLB.x && playerPosition.x <= transform.position.x + cutSceneAreaRT.x &&
            playerPosition.y >= transform.position.y + cutSceneAreaLB.y && playerPosition.y <= transform.position.y + cutSceneAreaRT.y)
            return true;
        for (int i = 0; i < additionalCutSceneAreaLB.Length &&  i < additionalCutSceneAreaRT.Length; i++)
        {
            if (playerPosition.x >= transform.position.x + additionalCutSceneAreaLB[i].x && playerPosition.x <= transform.position.x + additionalCutSceneAreaRT[i].x &&
                playerPosition.y >= transform.position.y + additionalCutSceneAreaLB[i].y && playerPosition.y <= transform.position.y + additionalCutSceneAreaRT[i].y)
                return true;
        }
        return false;
    }

    #region monobehaviour
    /// <summary>
    /// Draws the main area in red and the extra areas in blue, only when collideToPlay is on; each
    /// box's centre is the midpoint of its corners and its size is their difference.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (collideToPlay)
        {
            Gizmos.color = Color.red;
            Vector3 center = transform.position + (Vector3)((cutSceneAreaLB + cutSceneAreaRT) * 0.5f);
            Vector3 size = cutSceneAreaRT - cutSceneAreaLB;
            Gizmos.DrawWireCube(center, size);

            for (int i = 0; i < additionalCutSceneAreaLB.Length && i < additionalCutSceneAreaRT.Length; i++)
            {
                Gizmos.color = Color.blue;
                Vector3 adCenter = transform.position + (Vector3)((additionalCutSceneAreaLB[i] + additionalCutSceneAreaRT[i]) * 0.5f);
                Vector3 adSize = additionalCutSceneAreaRT[i] - additionalCutSceneAreaLB[i];
                Gizmos.DrawWireCube(adCenter, adSize);
            }
        }
    }

    /// <summary>
    /// If this object goes away while the letterbox is on, the same UI, pause, input and camera
    /// restoration as the hook's false branch runs here.
    /// </summary>
    private void OnDestroy()
    {
        if(playingLetterBoxTurnedOn)
        {
            playingLetterBoxTurnedOn = false;
            UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(true);
            UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(true);
            UIManager.Instance.GetElement<UI_EmptyPanel>().Close();
            UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
            UIManager.Instance.SetAllowPausePanelOpening(true);
            PlayerInputController.Instance.BlockAvatarInput = false;
            GameCamera.Instance.targetTracker.ResetTempTarget();
        }
    }

    private void Update()
    {
        // Only the server decides when to start and drives the running node; clients react through
        // the SyncVar hook and RPCs.
        if (isServer)
        {
            if (isPlaying == false)
            {
                if (playCheckTimer.Update(Time.deltaTime) == true)
                {
                    bool bSwitchCheck = true;
                    // bSwitchCheck stays true while the cut scene has not played. That is judged
                    // by the local flag when no play switch is named, and otherwise by the switch
                    // being off.
                    if (string.IsNullOrWhiteSpace(playSwitchName) == true)
                    {
                        if (isPlayedWithoutSwitch == true)
                            bSwitchCheck = false;
                    }
                    else
                    {
                        bSwitchCheck = !SwitchManager.GetSwitch(playSwitchName);
                    }

                    if (bSwitchCheck == true)
                    {
                        // Defaults to the observer's position. It is replaced by the first player
                        // found inside an area, and RpcPlayCutScene gathers each client's player
                        // around it.
                        Vector3 firstPosition = GameCamera.Instance.Observer.transform.position;
                        bool bConditionSatisfied = false;
                        if (switchToPlay == true && string.IsNullOrWhiteSpace(switchToPlayName) == false)
                        {
                            if (SwitchManager.GetSwitch(switchToPlayName) == true)
                                bConditionSatisfied = true;
                        }

                        if (collideToPlay == true)
                        {
                            // Stops at the first player inside any area, so with several players
                            // inside, only the earliest in the list sets firstPosition.
                            foreach (var player in PlayerSpawner.MultiplayerList)
                            {
                                if (IsPlayerInCutSceneArea(player.transform.position) == true)
                                {
                                    firstPosition = player.transform.position;
                                    bConditionSatisfied = true;
                                    break;
                                }
                            }
                        }

                        if (bConditionSatisfied == true)
                        {
                            PlayCutScene(firstPosition);
                        }

                    }
                }
            }
            else
            {
                if (currentNode != null)
                {
                    // While playing, the server ticks the current node each frame alongside the
                    // coroutine that waits on the node's micro event.
                    currentNode.UpdateEvent(Time.deltaTime);
                }
            }
        }
    }
    #endregion

    #region serverside actions
    /// <summary>
    /// Walks the graph from its begin node. For each node, it tells non-host clients to start it,
    /// waits for the server's own micro event, moves to the next node, and then tells clients to
    /// stop theirs, so a client's node ends when the server's does.
    /// </summary>
    IEnumerator StartCutSceneCoroutineServer(string graphName)
    {
        CutSceneGraph graph = SocialIDDatabase.FindCutSceneGraphByName(graphName);
        // An unknown graph ends the coroutine here and releases the play state.
        if(graph == null)
        {
            isPlaying = false;
            CurrentPlayingServerside = null;
            yield break;
        }

        currentNode = graph.GetCutSceneBeginNode();
        while(currentNode != null)
        {
            RpcPlayCutSceneNodeNonHost(graphName, currentNode.instanceGuid);
            yield return currentNode.DoMicroEvent();
            currentNode = currentNode.MoveNext();
            RpcEndCurrentCutSceneNodeNonHost();
        }

        currentNode = null;
        // Waits one more frame after the last node before releasing the play state.
        yield return null;

        if (isServer == true)
        {
            // Clearing isPlaying reaches clients through the SyncVar hook, which removes the
            // letterbox there.
            isPlaying = false;
            CurrentPlayingServerside = null;
        }

        // Removes this object from the server and all clients once the graph has finished.
        if (destroyAfterCutScene == true)
            NetworkServer.Destroy(gameObject);
    }

#endregion

    #region Rpc
    [ClientRpc]
    void RpcPlayCutSceneNodeNonHost(string graphName, string guid)
    {
        // The host already runs each node in the server coroutine, so it ignores this RPC and does
        // not run the node a second time.
        if (isServer == true)
            return;

        CutSceneGraph graph = SocialIDDatabase.FindCutSceneGraphByName(graphName);
        if (graph == null)
            return;

        CutSceneNode node = graph.GetNodeByGuid(guid);
        if(node != null)
        {
            currentPlayingNodeInNonHost = node;
            // The handle is kept so that the end RPC can stop this coroutine if the node is still
            // running when the server moves on.
            currentPlayingNodeInNonHostCoroutine = StartCoroutine(node.DoMicroEvent());
        }
    }

    [ClientRpc]
    void RpcEndCurrentCutSceneNodeNonHost()
    {
        if (isServer == true)
            return;

        // Stops the coroutine and forces the micro event to stop, so an unfinished node on this
        // client is cut off at the server's pace.
        if(currentPlayingNodeInNonHost != null)
        {
            if(currentPlayingNodeInNonHostCoroutine != null)
            {
                StopCoroutine(currentPlayingNodeInNonHostCoroutine);
                currentPlayingNodeInNonHostCoroutine = null;
            }

            currentPlayingNodeInNonHost.ForceStopMicroEvent();
            currentPlayingNodeInNonHost = null;
        }
    }

    /// <summary>
    /// Lets any client, even one without authority over this object, ask the server to start. It
    /// repeats the already-played checks because this path bypasses Update's guards.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdPlayCutSceneAnyClient(Vector3 position)
    {
        if (isPlaying == true)
            return;

        if (string.IsNullOrWhiteSpace(playSwitchName) == true)
        {
            if (isPlayedWithoutSwitch == true)
                return;
        }
        else if (SwitchManager.GetSwitch(playSwitchName) == true)
        {
            return;
        }

        PlayCutScene(position);
    }

    /// <summary>
    /// The actor's position becomes the point that RpcPlayCutScene gathers each observed player
    /// around.
    /// </summary>
    public void PlayCutSceneAnyClient(GameObject actor)
    {
        CmdPlayCutSceneAnyClient(actor.transform.position);
    }

    [Server]
    public void PlayCutScene(Vector3 firstPosition)
    {
        // Marks the cut scene as played before it starts, so neither Update nor the command can
        // start it again while the switch or flag stays set.
        if (isServer == true)
        {
            // (필요하다면) 플레이시 특정 스위치 On
            if (string.IsNullOrWhiteSpace(playSwitchName) == true)
                isPlayedWithoutSwitch = true;
            else
                SwitchManager.SetSwitch(playSwitchName, true);

            CurrentPlayingServerside = this;
            // Set before the coroutine starts so that Update switches from checking to ticking;
            // the coroutine clears it again if the graph is missing.
            isPlaying = true;
            StartCoroutine(StartCutSceneCoroutineServer(graphName));
            RpcPlayCutScene(firstPosition);
        }
    }

    [ClientRpc]
    void RpcPlayCutScene(Vector3 firstPosition)
    {
        // 타겟 포지션에 따라 자동으로 카메라 위치 바꾸기
        if (GameCamera.Instance != null && GameCamera.Instance.Observer != null)
        { 
            // On each client, the observed player is moved only when it is more than 1.2 units
            // from firstPosition.
            PlayerAvatar player = GameCamera.Instance.Observer;
            if ((firstPosition - player.transform.position).magnitude > 1.2f)
            {
                // 레이와 오버랩 서클로 안전한 위치 체크
                Vector3 castingPlayerPosition = firstPosition;
                // Clearance radius: at least 0.25, or three quarters of the actor's width when
                // that is larger. For example, a width of 0.4 gives 0.3.
                float playerActorSize = 0.25f;
                if (player.TopdownActor != null)
                {
                    // x size
                    playerActorSize = Mathf.Max(playerActorSize, player.TopdownActor.size.x * 0.75f);
                }

                // Up to 100 random directions: 0.75 units away for the first 50 tries and 1 unit
                // after that. The first point whose ray from firstPosition (lengthened by the
                // radius) and whose circle of that radius both miss character-blocking colliders
                // is used. If none passes, the player goes to firstPosition itself.
                for (int i = 0; i < 100; i++)
                {
                    float dist = 0.75f;
                    if (i >= 50)
                        dist = 1f;
                    Vector2 rand = Random.insideUnitCircle;
                    // A zero vector has no direction to normalize, so that try is skipped.
                    if (rand.sqrMagnitude > Mathf.Epsilon)
                    {
                        Vector3 randPos = firstPosition + (Vector3)(rand.normalized * dist);
                        randPos.z = firstPosition.z;

                        Vector2 dir = (Vector2)(randPos - firstPosition);
                        if (Physics2D.Raycast(firstPosition, dir.normalized, dir.magnitude + playerActorSize, CombatManager.BlockCharacterLayerMask) == false
                            && Physics2D.OverlapCircle(randPos, playerActorSize, CombatManager.BlockCharacterLayerMask) == null)
                        {
                            castingPlayerPosition = randPos;
                            break;
                        }
                    }
                }
                GameCamera.Instance.Observer.ReqSetPosition(castingPlayerPosition, true);
            }
        }
    }
    #endregion

    #region Internal Network Sync Callback
    /// <summary>
    /// Runs when isPlaying changes. Turning on stops the observed player, closes open controls,
    /// hides both HUD roots, opens the empty panel and letterbox, disables the pause panel and
    /// blocks avatar input. Turning off reverses all of this and resets the camera's temporary
    /// target.
    /// </summary>
    void HookIsPlayingValue(bool oldValue, bool newValue)
    {
        if(newValue == true)
        {
            if(playingLetterBoxTurnedOn == false)
            {
                playingLetterBoxTurnedOn = true;

                var gameCamera = GameCamera.Instance.Observer;

                // 이동 멈춤
                var localData = gameCamera.GetComponent<PlayerLocalDataStorage>();
                // Stops through the player's local data storage when it has one, and otherwise
                // stops the avatar directly.
                if (localData != null)
                    localData.Stop();
                else
                    gameCamera.Stop();

                UIManager.Instance.CloseAllControl();
                UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(false);
                UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(false);
                UIManager.Instance.GetElement<UI_EmptyPanel>().Open();
                UIManager.Instance.GetElement<UI_EventLetterBox>().Open();
                UIManager.Instance.SetAllowPausePanelOpening(false);
                PlayerInputController.Instance.BlockAvatarInput = true;
            }
        }
        else
        {
            if(playingLetterBoxTurnedOn == true)
            {
                playingLetterBoxTurnedOn = false;
                UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(true);
                UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(true);
                UIManager.Instance.GetElement<UI_EmptyPanel>().Close();
                UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
                UIManager.Instance.SetAllowPausePanelOpening(true);
                PlayerInputController.Instance.BlockAvatarInput = false;
                GameCamera.Instance.targetTracker.ResetTempTarget();
            }
        }
    }
    #endregion

    #region global actions
    public void SkipRequest()
    {
        // Acts only on the server while a node is running: it skips the server's node and asks
        // non-host clients to skip theirs.
        if (isServer == true && currentNode != null)
        {
            currentNode.RequestSkip();
            RpcSkipRequestNonHost();
        }
    }

    [ClientRpc]
    void RpcSkipRequestNonHost()
    {
        if (isServer == true)
            return;

        if (currentPlayingNodeInNonHost != null)
            currentPlayingNodeInNonHost.RequestSkip();
    }
    #endregion

    #region Save & Load
    /// <summary>
    /// Always writes the main corners, collideToPlay and switchToPlay; it writes graphName,
    /// playSwitchName and switchToPlayName only when they are not blank. The extra areas and
    /// destroyAfterCutScene are not written.
    /// </summary>
    public XElement Export()
    {
        XElement element = new XElement("networkCutScenePlayer");

        XElement cutSceneArea_lb = new XElement("cutSceneArea_lb", BratavexUtility.Vector2ToString(cutSceneAreaLB));
        element.Add(cutSceneArea_lb);
        XElement cutSceneArea_rt = new XElement("cutSceneArea_rt", BratavexUtility.Vector2ToString(cutSceneAreaRT));
        element.Add(cutSceneArea_rt);
        XElement collideToPlayXml = new XElement("collideToPlay", collideToPlay.ToString());
        element.Add(collideToPlayXml);
        if (string.IsNullOrWhiteSpace(graphName) == false)
        {
            XElement graphNameXml = new XElement("graphName", graphName);
            element.Add(graphNameXml);
        }
        if (string.IsNullOrWhiteSpace(playSwitchName) == false)
        {
            XElement playSwitchNameXml = new XElement("playSwitchName", playSwitchName);
            element.Add(playSwitchNameXml);
        }
        XElement switchToPlayXml = new XElement("switchToPlay", switchToPlay.ToString());
        element.Add(switchToPlayXml);
        if (string.IsNullOrWhiteSpace(switchToPlayName) == false)
        {
            XElement switchToPlayNameXml = new XElement("switchToPlayName", switchToPlayName);
            element.Add(switchToPlayNameXml);
        }
        return element;
    }

    public void Import(XElement element)
    {
        if (element == null)
            return;

        // Expects the element that contains the networkCutScenePlayer child, not that child
        // itself. Each missing child leaves its field unchanged, so an absent playSwitchName keeps
        // the default value.
        var ioElement = element.Element("networkCutScenePlayer");

        var cutSceneArea_lb = ioElement.Element("cutSceneArea_lb");
        if (cutSceneArea_lb != null)
            cutSceneAreaLB = BratavexUtility.ParseToVector2(cutSceneArea_lb.Value);
        var cutSceneArea_rt = ioElement.Element("cutSceneArea_rt");
        if (cutSceneArea_rt != null)
            cutSceneAreaRT = BratavexUtility.ParseToVector2(cutSceneArea_rt.Value);

        var collideToPlayXml = ioElement.Element("collideToPlay");
        if (collideToPlayXml != null)
            collideToPlay = bool.Parse(collideToPlayXml.Value);

        var graphNameXml = ioElement.Element("graphName");
        if (graphNameXml != null)
            graphName = graphNameXml.Value;
        var playSwitchNameXml = ioElement.Element("playSwitchName");
        if (playSwitchNameXml != null)
            playSwitchName = playSwitchNameXml.Value;
        var switchToPlayXml = ioElement.Element("switchToPlay");
        if (switchToPlayXml != null)
            switchToPlay = bool.Parse(switchToPlayXml.Value);

        var switchToPlayNameXml = ioElement.Element("switchToPlayName");
        if (switchToPlayNameXml != null)
            switchToPlayName = switchToPlayNameXml.Value;
    }
    #endregion
}
