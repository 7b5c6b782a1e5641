/*
 * Grants one bundle of experience per player after the orb is triggered. On the server, Update
 * marks the orb used once any player comes within playerCheckDistance. The synced flag then moves
 * the animator from IDLE to USED on every client. CreateExp plays the sound, hides the light and
 * asks the server, directly or by command, to reward the avatar the game camera observes. The
 * server deduplicates and spawns exp pieces of at most 100 each, owned by that avatar.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class EXPOrb : NetworkBehaviour
{
    public float playerCheckDistance = 4f;

    /// <summary>
    /// Written only by the server in Update; replication lets each client's animator transition
    /// fire.
    /// </summary>
    [SyncVar]
    public bool used;
    public Animator2D_Basic expOrbAnimator;

    // SFX 0: 획득 사운드
    public StudioEventEmitter expOrbActivateSound;
    public GameObject lightObj;

    /// <summary>
    /// Fallback dedup list, used only for avatars whose PlayerSpawner guid is missing or empty.
    /// </summary>
    private List<UnitAvatar> userList = new List<UnitAvatar>();
    // 서버 전용 — 플레이어 GUID당 1회 보상.
    private readonly HashSet<string> servedPlayerGuids = new HashSet<string>();

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, playerCheckDistance);
    }

    private void Start()
    {
        // The criterion reads used on every evaluation, so no sync callback is needed.
        expOrbAnimator.SetTransition(new List<FSMTransitionMetadata> {
            new FSMTransitionMetadata("IDLE", "USED",
                new FSMTransitionCriteria(() => { return used; }), false),
        });
    }

    private void Update()
    {
        if (!isServer)
        {
            return;
        }

        if (!used)
        {
            foreach (PlayerSpawner item in PlayerSpawner.MultiplayerList)
            {
                // Converting the difference to Vector2 drops z, so the distance check is planar.
                Vector2 uv2d = item.transform.position - transform.position;
                if (uv2d.magnitude < playerCheckDistance)
                {
                    used = true;
                    return;
                }
            }
        }
    }


    public void CreateExp()
    {
        // SFX 0: 획득 사운드
        if (expOrbActivateSound)
        {
            expOrbActivateSound.Play();
        }

        lightObj.SetActive(false);

        if (isServer)
        {
            LocalCreateExp(GameCamera.Instance.Observer);
        }
        else
        {
            CmdCreateExp(GameCamera.Instance.Observer);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdCreateExp(UnitAvatar avatar)
    {
        LocalCreateExp(avatar);
    }

    [Server]
    private void LocalCreateExp(UnitAvatar avatar)
    {
        if (avatar == null)
        {
            return;
        }

        // 플레이어 스포너가 없을 수 있음.
        PlayerSpawner spawner = avatar.GetComponent<PlayerSpawner>();
        string guid = spawner ? spawner.playerGuid : null;

        if (!string.IsNullOrEmpty(guid))
        {
            // 키를 플레이어 스포너 GUID로 제한.
            if (!servedPlayerGuids.Add(guid))
            {
                return;
            }
        }
        else
        {
            if (userList.Contains(avatar))
            {
                return;
            }

            userList.Add(avatar);
        }
        LevelController lc = avatar.GetComponent<LevelController>();

        // Levels at or past the table length count as max level and get a fixed 1000.
        bool isMaxLevel = lc.currentLevel >= LevelController.ExpTableByLevel.Length;
        int amount = 0;
        if (!isMaxLevel)
        {
            // The reward is the gap between the current and previous table entries, the exp span
            // of one level.
            amount = LevelController.ExpTableByLevel[lc.currentLevel] - LevelController.ExpTableByLevel[lc.currentLevel - 1];
        }
        else
        {
            amount = 1000 ;
        }

        // For example, amount 250 gives iterate 3. The loop runs at i = 0, 100 and 200 and spawns
        // 100, 100 and 50, and only the last uses the ExpMini prefab.
        int iterate = Mathf.CeilToInt(amount / 100f);

        GameObject[] expObj = new GameObject[iterate];

        GameObject _exp = Resources.Load<GameObject>("Exp");
        GameObject _expMini = Resources.Load<GameObject>("ExpMini");

        for (int i = 0; i < amount; i += 100)
        {
            int expToSpawn;
            int remains = amount - i;

            if(remains >= 100)
            {
                expToSpawn = 100;
            }
            else
            {
                expToSpawn = remains;
            }

            expObj[i / 100] = Instantiate(expToSpawn < 100 ? _expMini : _exp, transform.position + (Vector3)Random.insideUnitCircle * 0.1f +
                new Vector3(0, 0.125f, 0), Quaternion.identity);
            Exp exp = expObj[i / 100].GetComponent<Exp>();
            // 접속 인원에 따른 경험치 조정을 건너뜀.
            exp.ignoreAdjustment = true;
            exp.target = avatar;
            exp.amount = expToSpawn;
            // ignoreAdjustment must be set before Spawn, because Spawn triggers Exp.OnStartServer,
            // which otherwise divides amount.
            NetworkServer.Spawn(expObj[i / 100], avatar.gameObject);
            exp.AddPhysicalForce(Random.insideUnitCircle * 5.4f, Random.Range(6f, 11f));

        }
    }
}
