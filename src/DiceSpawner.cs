/*
 * Gives each player one batch of dice when they interact with the prop. The interaction handler
 * locks the prop locally first. A host then creates the dice directly, while a remote client sends
 * a command. The server checks a synced list of SHA-256 guid hashes, records the player, spawns
 * dice owned by that player and sends the effect back to that client only. The synced list and the
 * optimistic flag together decide whether the prop is hidden for the local player.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Security.Cryptography;
using System.Text;

public partial class DiceSpawner : NetworkAreaProp
{
    public Interactable interactable;
    public SpriteRenderer diceRenderer;
    // 낙관적 잠금: 커맨드 요청 시점에 로컬에서 곧바로 비활성화해 연속 클릭 시 다중 요청을 막음.
    private bool optimisticServed;

    [Header("Create Dice")]
    public GameObject diceFxPrefab;
    public StudioEventEmitter diceSound;
    /// <summary>
    /// Number of dice spawned per grant; each die carries amount 1, so the default gives two dice.
    /// </summary>
    public int diceAmount = 2;

    // 스폰 제한은 해시 SyncList, 클라는 자신의 해시를 1회만 계산해 캐시.
    private string myHashCache;
    /// <summary>
    /// The hash is computed lazily. When the guid is missing, the hash stays empty and is
    /// recomputed on every access, so LocalServed then depends only on optimisticServed.
    /// </summary>
    private string MyHash => string.IsNullOrEmpty(myHashCache) ? (myHashCache = HashGuid(BratavexNetworkAuthenticator.GetMyPlayerGuid())) : myHashCache;
    private bool LocalServed => optimisticServed || (!string.IsNullOrEmpty(MyHash) && servedGuidHashes.Contains(MyHash));

    /// <summary>
    /// Holds hashes rather than raw guids; only the server adds entries, and clients read the
    /// replicated copy.
    /// </summary>
    public readonly SyncList<string> servedGuidHashes = new SyncList<string>();

    private static string HashGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return "";
        }

        // Returns the Base64 text of the SHA-256 digest of the guid's UTF-8 bytes, so the same
        // guid always gives the same key.
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid));

            return System.Convert.ToBase64String(hash);
        }
    }

    private void Awake()
    {
        interactable.OnInteraction += HandleIneraction;
        // Every later change to the list goes to OnServedChanged, which complements the one-time
        // check in OnStartClient.
        servedGuidHashes.Callback += OnServedChanged;
    }

    // 늦게 접속한 클라이언트는 기존 인스턴스에서 OnEnable을 받지 않을 수 있고
    // 이미 제공된 SyncList에 대한 Callback도 발생하지 않으므로, 시작 시 상태를 동기화.
    public override void OnStartClient()
    {
        base.OnStartClient();

        if (LocalServed)
        {
            ApplyServedVisual();
        }
    }

    // Awake의 구독을 해제.
    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= HandleIneraction;
        servedGuidHashes.Callback -= OnServedChanged;
    }

    private void ApplyServedVisual()
    {
        if (interactable)
        {
            interactable.enabled = false;
        }

        if (diceRenderer)
        {
            diceRenderer.enabled = false;
        }
    }

    // 클라이언트에서 실행 — 로컬 상태를 곧바로 확정하고 커맨드를 전송.
    private void HandleIneraction(GameObject interactor)
    {
        if (LocalServed)
        {
            return;
        }

        // Interactors without a PlayerAvatar are ignored and the lock is not set.
        if (interactor.TryGetComponent(out PlayerAvatar avatar))
        {
            optimisticServed = true;
            ApplyServedVisual();

            // On a host the server logic runs in place, and the effect plays only if creation
            // succeeded. A remote client gets its effect from TargetHandleDiceCreated instead.
            if (isServer)
            {
                if (ServerCreateDice(avatar))
                {
                    ClientDiceCreatedFx();
                }
            }
            else
            {
                CmdCreateDice(avatar);
            }
        }
    }

    // 낙관적 잠금으로 보통 중복 요청이 없지만, 서버 측 검사가 최종 방어선.
    [Command(requiresAuthority = false)]
    private void CmdCreateDice(PlayerAvatar player)
    {
        if (ServerCreateDice(player))
        {
            // The effect is sent only to the requesting player's connection.
            TargetHandleDiceCreated(player.connectionToClient);
        }
    }

    // 커맨드와 직접 호출 모두에서 사용. SyncList는 서버에서만 변경.
    [Server]
    private bool ServerCreateDice(PlayerAvatar player)
    {
        if (player == null)
        {
            return false;
        }

        PlayerSpawner spawner = player.GetComponent<PlayerSpawner>();
        // A player with no PlayerSpawner or guid gets an empty hash, is not recorded, and so is
        // never refused by the check below.
        string hash = HashGuid(spawner ? spawner.playerGuid : null);

        if (!string.IsNullOrEmpty(hash))
        {
            // 주사위는 플레이어당 1회 — 재접속해도 기록 유지
            if (servedGuidHashes.Contains(hash))
            {
                Debug.Log($"DiceSpawner : {player}는 이미 주사위를 획득한 플레이어임", gameObject);
                return false;
            }

            servedGuidHashes.Add(hash);
        }

        GameObject[] diceObj = new GameObject[diceAmount];
        GameObject _dice = Resources.Load<GameObject>("Dice");

        for (int i = 0; i < diceAmount; i++)
        {
            // Each die starts within a radius of 2 around the prop. It gets a random horizontal
            // push of up to 5.4 and an upward speed between 6 and 11.
            diceObj[i] = Instantiate(_dice, transform.position + (Vector3)Random.insideUnitCircle * 2, Quaternion.identity);

            Dice exp = diceObj[i].GetComponent<Dice>();
            exp.target = player;
            exp.amount = 1;

            exp.AddPhysicalForce(Random.insideUnitCircle * 5.4f, Random.Range(6f, 11f));

            // Spawning with the player's object as owner assigns the die to that player's
            // connection.
            NetworkServer.Spawn(diceObj[i], player.gameObject);
        }

        NetworkisMapElementUsed = true;

        return true;
    }

    [TargetRpc]
    private void TargetHandleDiceCreated(NetworkConnectionToClient conn)
    {
        ClientDiceCreatedFx();
    }

    [Client]
    private void ClientDiceCreatedFx()
    {
        if (diceFxPrefab)
        {
            SpriteFx.Pool.Spawn(diceFxPrefab, diceRenderer.transform.position);
        }

        if (diceSound)
        {
            diceSound.Play();
        }
    }
}
