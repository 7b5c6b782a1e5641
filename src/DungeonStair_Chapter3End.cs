/*
 * Ends the chapter for every connected player once enough player spawners stand within range,
 * optionally after each client confirms a switch. Only the host can trigger it: MoveTo asks for
 * confirmation, sets spawners' session flags, and compares spawners in range with the connection
 * count. A validation round sends the switch key and a round number to clients, collects their
 * command replies, and Update polls until every expected connection answers or the timeout passes.
 * RpcEnd then runs on each client to record the clear and request game over.
 */
using Mirror;
using System.Xml.Linq;
using UnityEngine;

public class DungeonStair_Chapter3End : NetworkBehaviour, IXml
{
    public LocalizedString onlyCanUseHost = new LocalizedString("SystemMessage_OnlyCanUseHost");
    public LocalizedString waitOtherPlayer = new LocalizedString("SystemMessage_WaitOtherPlayer");
    public LocalizedString touchText = new LocalizedString("SystemMessage_TouchTheWall");

    const float VALIDATION_TIMEOUT = 5.0f;

    public int victoryType = 3;
    public float checkDistance = 4f;
    public string clearCountBoolKey = "Chapter3ClearCount";
    public string destinySwitchKey = "";
    public string allClientValidationSwitchKey = "";
    /// <summary>
    /// While validationWaiting is true a round is open; validationRound goes up by one per round,
    /// so replies tagged with an older round are dropped.
    /// </summary>
    private bool validationWaiting;
    private int validationRound;
    private float validationTimer;
    /// <summary>
    /// Guards the save counter and destiny switch so each client records the clear at most once per
    /// instance.
    /// </summary>
    private bool cleared = false;
    /// <summary>
    /// These hold the connection ids of this object's observers at the start of a round, and the
    /// switch value each of those connections reported.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> validationExpected = new System.Collections.Generic.HashSet<int>();
    private readonly System.Collections.Generic.Dictionary<int, bool> validationResults = new System.Collections.Generic.Dictionary<int, bool>();

    public void MoveTo(GameObject actor)
    {
        PlayerAvatar playerAvatar;
        if (actor.TryGetComponent<PlayerAvatar>(out playerAvatar))
        {
            if (NetworkServer.active)
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(touchText.ToString(), () =>
                {
                    // max counts every server connection and cur counts player spawners within
                    // checkDistance; with 3 connections and 2 spawners in range, cur is 2 and the
                    // host gets the wait message.
                    int max = NetworkServer.connections.Count;
                    int cur = 0;

                    foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
                    {
                        // Spawners whose main quest progress is below 11 are marked 1 here, before
                        // the distance test and whether or not the end goes ahead.
                        if (spawner.LocalDataStorage && spawner.LocalDataStorage.mainQuestProgress < 11)
                        {
                            spawner.gotoMySessionOnGameOverServerside = 1;
                        }

                        if ((this.transform.position - spawner.transform.position).magnitude < checkDistance)
                        {
                            cur++;
                        }
                    }

                    //방여부 확인
                    if (playerAvatar)
                    {
                        // If the triggering player's current main quest has a node with both clear
                        // flags, every spawner is set to 2, overriding the 1 set above.
                        var questNodes = playerAvatar.localDataStorage.GetCurrentMainQuestNode();
                        if (questNodes.Count > 0)
                        {
                            foreach (MainQuestNodeEntity node in questNodes)
                            {
                                if (node.goToEachOtherSessionOnClear && node.leaveLobbyOnClear)
                                {
                                    //클리어시 로비를 떠나는 노드입니다.
                                    Debug.Log("Leave Lobby");
                                    foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
                                    {
                                        spawner.gotoMySessionOnGameOverServerside = 2;
                                    }
                                }
                            }
                        }
                    }
                    
                    if (cur >= max)
                    {
                        if (string.IsNullOrWhiteSpace(allClientValidationSwitchKey))
                        {
                            RpcEnd();
                        }
                        else
                        {
                            BeginAllClientValidation();
                        }
                        
                    }
                    else
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(waitOtherPlayer.ToString());
                    }

                }, null);
            }
            else
            {

                UIManager.Instance.GetElement<UI_SystemMessage>().Open(onlyCanUseHost.ToString());
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(this.transform.position, checkDistance);
    }

    private void Update()
    {
        // Only the server with an open round polls; once the timer reaches zero, the round is
        // forced to complete.
        if (!NetworkServer.active || !validationWaiting)
        {
            return;
        }

        validationTimer -= Time.deltaTime;
        if (validationTimer <= 0f)
        {
            TryCompleteValidation(true);
        }
        else
        {
            TryCompleteValidation(false);
        }
    }

    private void ResetValidation()
    {
        validationWaiting = false;
        validationTimer = 0f;
        validationExpected.Clear();
        validationResults.Clear();
    }

    [Server]
    private void BeginAllClientValidation()
    {
        // A second start while a round is open only repeats the wait message, so rounds never
        // overlap.
        if (validationWaiting)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(waitOtherPlayer.ToString());
            return;
        }

        ResetValidation();
        validationWaiting = true;
        validationRound++;
        validationTimer = VALIDATION_TIMEOUT;

        foreach (var kv in netIdentity.observers)
        {
            if (kv.Value != null)
            {
                validationExpected.Add(kv.Value.connectionId);
            }
        }

        RpcValidationAllClient(allClientValidationSwitchKey, validationRound);
    }

    [ClientRpc]
    private void RpcValidationAllClient(string switchKey, int round)
    {
        // Every client, the host included, answers with its own value for the switch and echoes
        // the round number.
        CmdResponseValidation(round, SwitchManager.GetSwitch(switchKey));
    }

    [Command(requiresAuthority = false)]
    private void CmdResponseValidation(int round, bool isValid, NetworkConnectionToClient sender = null)
    {
        if (!validationWaiting)
        {
            return;
        }
        if (round != validationRound)
        {
            return;
        }

        // requiresAuthority is false, so any client may answer; a null sender is filed under -1,
        // and only the first reply per connection counts.
        int conn = sender != null ? sender.connectionId : -1;
        if (validationResults.ContainsKey(conn))
        {
            return;
        }

        validationResults[conn] = isValid;
        TryCompleteValidation(false);
    }

    [Server]
    private void TryCompleteValidation(bool timedOut)
    {
        if (!validationWaiting)
        {
            return;
        }

        bool allResponded = true;
        // An expected connection without a reply keeps the round open only while it is still
        // connected and the timer has not run out; on timeout it is logged and skipped. For
        // example, with expected {0, 5}, if 5 disconnects silently, the round completes on
        // connection 0's answer alone.
        foreach (int connId in validationExpected)
        {
            if (validationResults.ContainsKey(connId))
            {
                continue;
            }

            if (timedOut)
            {
                Debug.LogWarning($"Chapter3End validation: connection {connId} did not respond in time. Completing without it.");
            }
            else if (NetworkServer.connections.ContainsKey(connId))
            {
                allResponded = false;
                break;
            }
        }

        if (!allResponded)
        {
            return;
        }

        // Success needs every received answer to be true; if nobody answered before the timeout,
        // the results are empty and the end still goes ahead.
        bool success = true;
        foreach (var result in validationResults)
        {
            if (!result.Value)
            {
                success = false;
                break;
            }
        }

        // The state is cleared before the end is broadcast, so a failed round can be started again
        // from MoveTo.
        ResetValidation();

        if (success)
        {
            RpcEnd();
        }
        else if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(waitOtherPlayer.ToString());
        }
    }

    [ClientRpc]
    private void RpcEnd()
    {
        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            // For each current main quest node flagged to go to each other's session, the local
            // flag becomes 2 when the node also leaves the lobby and 1 otherwise; the last
            // matching node wins.
            foreach (MainQuestNodeEntity node in GameCamera.Instance.Observer.spawner.LocalDataStorage.GetCurrentMainQuestNode())
            {
                if (node.goToEachOtherSessionOnClear)
                {
                    if (node.leaveLobbyOnClear)
                    {
                        GameCamera.Instance.Observer.spawner.LocalDataStorage.goToEachOtherSessionOnGameOver_Local = 2;
                    }
                    else
                    {
                        GameCamera.Instance.Observer.spawner.LocalDataStorage.goToEachOtherSessionOnGameOver_Local = 1;
                    }
                }
            }

            if (!cleared)
            {
                if (!string.IsNullOrEmpty(clearCountBoolKey))
                {
                    // The stored count goes up by one, so a saved 2 becomes 3.
                    int curKillCount = SaveManager.Current.GetInt(clearCountBoolKey, 0);
                    SaveManager.Current.SetInt(clearCountBoolKey, curKillCount + 1);
                }

                if (!string.IsNullOrEmpty(destinySwitchKey))
                {
                    SwitchManager.SetDestinySwitch(destinySwitchKey, true, false);
                }

                cleared = true;
            }

            if (DungeonManager.Instance)
                DungeonManager.Instance.victoryType = victoryType;

            GameCamera.Instance.Observer.spawner.Cmd_GameOver();
        }
    }

    /// <summary>
    /// Only the clear key, the destiny key and the victory type are written; the validation key and
    /// the check distance are not part of the XML.
    /// </summary>
    public XElement Export()
    {
        XElement xml = new("dungeonStairChapter3End");
        xml.Add(new XElement("clearCountBoolKey", clearCountBoolKey));
        xml.Add(new XElement("destinySwitchKey", destinySwitchKey));
        xml.Add(new XElement("victoryType", victoryType));

        return xml;
    }

    public void Import(XElement element)
    {
        XElement xml = element.Element("dungeonStairChapter3End");
        if (xml != null)
        {
            var item = xml.Element("clearCountBoolKey");
            if (item != null)
            {
                this.clearCountBoolKey = item.Value;
            }

            item = xml.Element("destinySwitchKey");
            if (item != null)
            {
                this.destinySwitchKey = item.Value;
            }

            item = xml.Element("victoryType");
            // A victoryType that does not parse as an integer leaves the current value in place.
            if (item != null && int.TryParse(item.Value, out int value))
            {
                this.victoryType = value;
            }
        }
    }
}
