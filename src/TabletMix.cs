/*
 * Networked mix station whose used state is tracked per player rather than shared. The server
 * records each player guid that has used it in usedGuids. ServerMarkUsed adds a guid and tells
 * that player's client, and each client asks on start whether its own guid is already recorded. On
 * the client, ApplyLocalUsed turns off the light, marks the map icon and raises
 * OnLocalUsedChanged, after which CheckInteractable refuses further use.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TabletMix : NetworkBehaviour
{
    public Interactable interactable;
    public TopdownActorRenderingMetadata topdownActor;

    public string minimapElementName = "TabletMix";
    public SpriteRenderer mixLight;

    public Collider2D col;

    public int mixCost = 200;

    bool localUsed = false;
    public bool LocalUsed => localUsed;
    public event Action OnLocalUsedChanged;

    // 记录已在服务器上标记过的操作者Guid
    private readonly HashSet<string> usedGuids = new HashSet<string>();

    protected virtual void Awake()
    {
        interactable.OnInteraction += HandleInteractive;
        interactable.CheckInteractable += CheckInteractable;
    }

    protected virtual void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteractive;
        interactable.CheckInteractable -= CheckInteractable;

        if (UIManager.Instance)
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        CmdQueryUsed(BratavexNetworkAuthenticator.GetMyPlayerGuid());
    }

    /// <summary>
    /// 服务器端标记的逻辑，由服务端进行调用
    /// </summary>
    [Server]
    public void ServerMarkUsed(NetworkConnectionToClient conn, string guid)
    {
        // 如果 guid 为空，直接返回
        if (string.IsNullOrEmpty(guid))
            return;

        // 在服务器上标记已用过
        usedGuids.Add(guid);

        // 如果 conn 不为 null，则通知 conn 对应的客户端使用过此物件
        if (conn != null)
            TargetMarkUsed(conn);
        // 否则，认为这是服务器本身的行为
        else
            ApplyLocalUsed(); // 服务器本身的处理
    }

    // 查询本物件是否已经被某 GUID 使用过
    [Server]
    public bool IsUsedByGuid(string guid)
    {
        return !string.IsNullOrEmpty(guid) && usedGuids.Contains(guid);
    }

    //=== Commands & RPCs ===

    // 客户端向服务器查询某 GUID 是否已经用过
    [Command(requiresAuthority = false)]
    void CmdQueryUsed(string guid, NetworkConnectionToClient sender = null)
    {
        // usedGuids is filled only on the server. An unknown guid gets no reply, so a client's
        // state can only move from unused to used.
        if (sender != null && !string.IsNullOrEmpty(guid) && usedGuids.Contains(guid))
            TargetMarkUsed(sender);
    }

    // 服务器通知特定客户端执行本地效果
    [TargetRpc]
    void TargetMarkUsed(NetworkConnectionToClient target)
    {
        ApplyLocalUsed();
    }

    void ApplyLocalUsed()
    {
        // This guard runs the effects once even if notices arrive from both the start-up query and
        // a later mark.
        if (localUsed) return;
        localUsed = true;
        if (mixLight)
            mixLight.enabled = false;

        // 地图上变更图标
        if (UIManager.Instance)
        {
            var mapPanel = UIManager.Instance.GetElement<UI_MapPanel>();
            mapPanel.UseIcon(transform);
        }

        OnLocalUsedChanged?.Invoke();
    }

    protected void AddMinimapIcon()
    {
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            var mapPanel = UIManager.Instance.GetElement<UI_MapPanel>();
            // If a used reply arrived before the icon was added, the icon is marked as used right
            // away.
            mapPanel.AddIcon(transform, minimapElementName);

            // 如果该物件已经被使用，那么将图标标记为已使用
            if (localUsed)
                mapPanel.UseIcon(transform);
        }
    }

    bool CheckInteractable()
    {
        // Interaction needs a camera with an observer and is refused once this client has used the
        // station.
        return GameCamera.Instance && GameCamera.Instance.Observer && !localUsed;
    }

    void HandleInteractive(GameObject actor)
    {
        if (actor.TryGetComponent<PlayerAvatar>(out var player))
        {
            UIManager.Instance.GetElement<UI_TabletMixPanel>().Open(this);
        }
    }
}
