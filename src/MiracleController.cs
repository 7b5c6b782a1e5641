/*
 * Keeps the networked list of miracles a unit carries and routes every change through the server.
 * On the server, each public mutator runs its server-only Local method directly; elsewhere it
 * sends a Command that runs that method on the server, so only the server writes the SyncList.
 * Adding instantiates and spawns the prefab from MiracleDatabase, then sets its owner to apply the
 * effect. Removing destroys the object, which undoes the effect through the miracle's
 * OnStopServer. Additions that are not prologue tier are announced to every client as a HUD log
 * line.
 */
using Mirror;
using System;
using UnityEngine;

public class MiracleController : NetworkBehaviour
{
    public LocalizedString miracleSelectedLogMessage = new LocalizedString("UI_SystemMessage_MultiplayerMiracleSelection");

    public readonly SyncList<Miracle> miracles = new SyncList<Miracle>();

    public UnitAvatar UnitAvatar { get; private set; }
    public TopdownActorRenderingMetadata TopdownActor { get; private set; }

    /// <summary>
    /// CanAddMiracle compares the count against this value; the add paths do not check it
    /// themselves.
    /// </summary>
    public int maxMiracleCount = 1;

    private void Awake()
    {
        UnitAvatar = GetComponent<UnitAvatar>();
        TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    public bool CanAddMiracle()
    {
        return miracles.Count < maxMiracleCount;
    }

    public void ClearMiracle()
    {
        if (isServer) LocalClearMiracle();
        else CmdClearMiracle();
    }

    [Command]
    private void CmdClearMiracle()
    {
        LocalClearMiracle();
    }

    [Server]
    private void LocalClearMiracle()
    {
        // Null entries are not destroyed, but the Clear below still drops them from the list.
        foreach (var miracle in miracles)
        {
            if (miracle)
            {
                NetworkServer.Destroy(miracle.gameObject);
            }
        }
        miracles.Clear();
    }

    public void RemoveMiracle(int idx)
    {
        if (isServer) LocalRemoveMiracle(idx);
        else CmdRemoveMiracle(idx);
    }

    [Command]
    private void CmdRemoveMiracle(int idx)
    {
        LocalRemoveMiracle(idx);
    }

    [Server]
    private void LocalRemoveMiracle(int idx)
    {
        // Out-of-range indices, including any index into an empty list, are ignored.
        if (idx < 0 || idx >= miracles.Count) return;

        Miracle miracle = miracles[idx];
        miracles.RemoveAt(idx);
        NetworkServer.Destroy(miracle.gameObject);
    }

    public void AddMiracle(string id)
    {
        if (isServer) LocalAddMiracle(id);
        else CmdAddMiracle(id);
    }

    [Command]
    private void CmdAddMiracle(string id)
    {
        LocalAddMiracle(id);
    }

    [Server]
    private void LocalAddMiracle(string id)
    {
        Miracle miraclePrefab = MiracleDatabase.FindMiracle(id);
        if (!miraclePrefab) return;

        // A fresh copy is made, so the shared database prefab is never owned or changed.
        Miracle miracle = Instantiate(miraclePrefab);

        // The copy is spawned before SetOwner and before it enters the SyncList, so the list
        // refers to a spawned networked object.
        NetworkServer.Spawn(miracle.gameObject);

        miracle.SetOwner(UnitAvatar);
        miracles.Add(miracle);

        // Prologue-tier miracles are added without a log message.
        if (miracle.tier != Miracle.ETier.Prologue)
        {
            // 미라클 획득 로그 남기기
            RpcAddMiracle(id);
        }
    }

    [ClientRpc]
    private void RpcAddMiracle(string id)
    {
        // Each client looks the miracle up by id in its own database to get the localized name.
        Miracle miraclePrefab = MiracleDatabase.FindMiracle(id);
        if (!miraclePrefab) return;

        // 로그 표시시키기
        if (!UnitAvatar || !UIManager.Instance) return;

        // NAME and MIRACLE are the placeholders used to convert the selection message.
        Loc.KeywordValue[] keyword = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("NAME", UnitAvatar.Name),
            new Loc.KeywordValue("MIRACLE", miraclePrefab.Name)
        };

        UIManager.Instance.GetElement<UI_HUDLogViewer>().SpawnLog(Loc.Convert(miracleSelectedLogMessage.ToString(), keyword), Color.yellow);
    }

    public void RemoveMiracle(string id)
    {
        if (isServer) LocalRemoveMiracle(id);
        else CmdRemoveMiracle(id);
    }

    [Command]
    private void CmdRemoveMiracle(string id)
    {
        LocalRemoveMiracle(id);
    }

    [Server]
    private void LocalRemoveMiracle(string id)
    {
        // Only the first miracle with a matching id is removed.
        for (int i = 0; i < miracles.Count; i++)
        {
            if (miracles[i].id == id)
            {
                // 착용중인 미라클 파괴
                NetworkServer.Destroy(miracles[i].gameObject);
                miracles.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// The miracles parameter holds the offered choices, not the owned list field it shadows.
    /// </summary>
    public void OpenMiraclePanel(MiracleMetadata[] miracles, MiracleSelector2 miracleSelector)
    {
        if (!UIManager.Instance) return;

        UI_MiraclePanel panel = UIManager.Instance.GetElement<UI_MiraclePanel>();

        panel.Open();

        panel.SetController(this, miracles, miracleSelector);
    }

    public void CloseMiraclePanel()
    {
        if (!UIManager.Instance) return;

        UI_MiraclePanel panel = UIManager.Instance.GetElement<UI_MiraclePanel>();

        panel.Close();
    }
}
