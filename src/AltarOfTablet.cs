using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// Gives each player one reward. The server tracks who used it by key, and clients keep a local
/// flag to stop sending repeat requests.
/// </summary>
public class AltarOfTablet : NetworkBehaviour, IRandomID
{
    public AltarOfTabletInteractable[] selections;
    /// <summary>
    /// Raised on every granted reward so each spawned reward gets a distinct seed from RandomID.
    /// </summary>
    private int selectionSeedOffset = 0;

    // 클라에서 “이 타블릿은 이미 썼다”를 기억(중복 에러 억제용)
    private bool localUsed = false;

    [Header("Minimap Element")]
    public string minimapElementName = "";

    // 서버가 “누가 이미 사용했는지”를 판단하는 기준 키들 저장
    // (playerGuid 우선, 없으면 connectionId)
    private readonly HashSet<string> usedKeys = new HashSet<string>();

    /// <summary>
    /// Set by the spawner before the altar is spawned; reward seeds are derived from it.
    /// </summary>
    public int RandomID { get; private set; }

    private bool isApplicationQuitting = false;

    protected virtual void Start()
    {
        if (UIManager.Instance &&
            !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>()
                .AddIcon(transform, minimapElementName);
        }

        // A used mark that arrives before Start is applied here as well.
        if (localUsed)
            ApplyUsedVisual();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Asks the server on join whether this player already used the tablet, so a rejoining
        // player sees it used.
        CmdQueryUsed(BratavexNetworkAuthenticator.GetMyPlayerGuid());
    }

    private void ApplyUsedVisual()
    {
        // 이미 사용한 타블릿이면 interactable이 선택 불가에 가깝게만 보이게 조금이라도 정리
        // (추가 호출/딜레이 최소화)
        if (selections != null)
        {
            foreach (var selectionInteractable in selections)
            {
                if (selectionInteractable) selectionInteractable.Disable(); // 이미 “선택됨” 상태 연출
            }
        }

        MapElementUse();
    }

    protected virtual void OnDestroy()
    {
        // On quit the UI may already be torn down, so icon removal is skipped.
        if (isApplicationQuitting)
            return;

        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
        }
    }

    private void OnApplicationQuit()
    {
        isApplicationQuitting = true;
    }

    public void MapElementUse(bool value = true)
    {
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, value);
        }
    }

    // ------------------------------------------------------------
    // 플레이어가 버튼(선택지)을 눌렀을 때 호출되는 로컬 진입점
    // ------------------------------------------------------------
    public void Select(GameObject actor, AltarOfTabletInteractable inter)
    {
        // 이미 사용했다면(클라 기억) 즉시 종료 => 명령 자체 안 보냄 => 에러 원인 차단
        if (localUsed) return;

        if (actor.TryGetComponent(out PlayerSpawner owner))
        {
            // 클릭 자체가 비활성 상태인 버튼은 보내지 않는 게 가장 깔끔
            if (!inter.isEnabled) return;

            // 로컬 상태를 “사용함”으로 잠가
            // 연타/렉으로 Select가 여러 번 불려도 Cmd가 여러 번 나가는 것을 방지
            CmdSpawnReward(inter, owner);
            // The local lock is set right after the command goes out, so further clicks return at
            // the top of Select.
            localUsed = true;
            ApplyUsedVisual();
        }
    }

    // ------------------------------------------------------------
    // [Server] 실제 보상 스폰
    // ------------------------------------------------------------
    [Command(requiresAuthority = false)]
    public void CmdSpawnReward(AltarOfTabletInteractable inter, PlayerSpawner owner, NetworkConnectionToClient sender = null)
    {
        if (inter == null || owner == null)
            return;

        // 요청한 연결이 owner의 연결과 같을 때만 처리
        if (sender == null || owner.connectionToClient != sender)
            return;

        // 이 타블릿에 연결된 선택지만 허용
        if (inter.connected != this)
            return;

        // 중복 방지 키(가능하면 playerGuid)
        string key = KeyForOwner(owner);

        // 이미 사용자면 조용히 종료 (에러 대신)
        if (!string.IsNullOrEmpty(key))
        {
            if (usedKeys.Contains(key))
                return;

            usedKeys.Add(key);
        }

        // Example: RandomID 100 gives the first reward seed 101 and the second 102.
        selectionSeedOffset++;

        var prefab = inter.selectionPrefab;
        if (prefab)
        {
            Vector3 spawnPos = inter.selectionIcon
                ? inter.selectionIcon.transform.position
                : transform.position;

            var selection = Instantiate(prefab, spawnPos, Quaternion.identity);

            var rid = selection.GetComponent<Sephirite>();
            if (rid)
                rid.Initialize(RandomID + selectionSeedOffset);

            // 클라 오브젝트를 가지고 있는 owner의 connectionToClient로 스폰
            NetworkServer.Spawn(selection, owner.gameObject);
        }
    }

    // ------------------------------------------------------------
    // (옵션) 접속/재진입 시 “완료 여부” 조회
    // ------------------------------------------------------------
    [Command(requiresAuthority = false)]
    private void CmdQueryUsed(string clientGuid, NetworkConnectionToClient sender = null)
    {
        if (sender == null) return;

        // The server's stored guid is preferred over the client-sent one; the latter is used only
        // when no server guid exists.
        string key = KeyForConn(sender, clientGuid);
        if (!string.IsNullOrEmpty(key) && usedKeys.Contains(key))
        {
            TargetMarkUsed(sender);
        }
    }

    [TargetRpc]
    private void TargetMarkUsed(NetworkConnectionToClient target)
    {
        localUsed = true;
        ApplyUsedVisual();
    }

    // ------------------------------------------------------------
    // 키 규칙(추천)
    // ------------------------------------------------------------
    [Server]
    private static string KeyForOwner(PlayerSpawner owner)
    {
        if (owner == null) return "";

        // 계정 기준(유저네임/GUID)
        if (!string.IsNullOrEmpty(owner.playerGuid))
            return owner.playerGuid;

        // 폴백: 연결 기준(재접속 시 연결 ID가 바뀔 수 있어 playerGuid 추천)
        if (owner.connectionToClient != null)
            return "conn:" + owner.connectionToClient.connectionId;

        return "";
    }

    [Server]
    private static string KeyForConn(NetworkConnectionToClient conn, string clientGuid)
    {
        // 현재 연결되어 있으면 서버 쪽 PlayerSpawner의 playerGuid가 가장 신뢰도 높음
        if (conn != null && conn.identity != null && conn.identity.TryGetComponent(out PlayerSpawner owner)
            && !string.IsNullOrEmpty(owner.playerGuid))
            return owner.playerGuid;

        // 폴백: 클라가 보낸 guid
        if (!string.IsNullOrEmpty(clientGuid))
            return clientGuid;

        if (conn == null) return "";

        // 폴백: 연결 ID
        return "conn:" + conn.connectionId;
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
