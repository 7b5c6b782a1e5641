/*
 * A networked experience pickup that launches, falls, homes in on its target avatar and grants its
 * amount. The server owns horizontal motion, pickup and destruction, while each client simulates
 * the vertical hop with gravity, and AddPhysicalForce seeds both sides. After landing and a
 * collision delay, the piece locks onto a target within 12 units and flies to it at 10 units per
 * second. On contact it adds exp, notifies the owning client and hides, and it is destroyed a
 * second later. A static list tracks instances for bulk cleanup and per-connection totals.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Exp : NetworkBehaviour
{
    /// <summary>
    /// Entries are added in OnStartServer, so only server-side instances are tracked.
    /// </summary>
    public static List<GameObject> managedExpInstances = new List<GameObject>();
    public int amount = 100;

    public UnitAvatar target;
    private UnitAvatar acquired;

    public SpriteRenderer spriteRenderer;

    [Header("Physics")]
    public float yVelocity;
    public Vector2 moveVelocity;
    private Timer collisionTimer = new Timer(0.2f);

    public GameObject acquireFxPrefab;
    // SFX 0: 획득 사운드
    public StudioEventEmitter acquireSoundEvent;

    [Header("Destroy")]
    private Timer waitDestroyTimer = new Timer(1f);

    private TopdownActorRenderingMetadata topdownActor;
    private float angle;
    private float localY;

    [HideInInspector]
    public bool ignoreAdjustment;

    public static void ClearExpInstances()
    {
        foreach (GameObject item in managedExpInstances)
        {
            Destroy(item);
        }
        managedExpInstances.Clear();
    }

    // 해당 연결이 소유한, 아직 획득되지 않은 경험치의 합계.
    public static int SumUnacquiredAmountForConnection(NetworkConnectionToClient conn)
    {
        int total = 0;
        foreach (GameObject go in managedExpInstances)
        {
            // Entries whose object has already been destroyed compare as null and are skipped.
            if (go == null)
            {
                continue;
            }

            // connectionToClient is the owner connection given at spawn. acquired is null only
            // before lock-on, so pieces already flying to the player are excluded.
            if (go.TryGetComponent(out Exp exp) && exp.connectionToClient == conn && exp.acquired == null)
            {
                total += exp.amount;
            }
        }

        return total;
    }

    void Awake()
    {
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
        localY = 0.0625f;
    }

    private void Update()
    {
        if (isServer)
        {
            // If the target disappears, its pieces are destroyed with it.
            if (!target)
            {
                NetworkServer.Destroy(gameObject);
                return;
            }

            // A hidden body means the piece was already collected; it waits for waitDestroyTimer
            // (1 second) and is then destroyed.
            if (!topdownActor.bodyRenderer.enabled)
            {
                if (waitDestroyTimer.Update(Time.deltaTime))
                {
                    NetworkServer.Destroy(gameObject);
                }
                return;
            }

            if (acquired)
            {
                Vector3 v3d = acquired.transform.position - transform.position;
                if (v3d.magnitude < 0.8f)
                {
                    // Exp is added only if the acquiring avatar has a LevelController.
                    if (acquired.TryGetComponent(out LevelController playerLevelController))
                    {
                        playerLevelController.AddExp(amount);
                    }

                    // 대상에 클라이언트 연결이 없으면 로컬에서 사운드 재생.
                    if (target.connectionToClient == null)
                    {
                        if (acquireSoundEvent)
                        {
                            acquireSoundEvent.Play();
                        }
                    }
                    else
                    {
                        TargetAcquire(target.connectionToClient);
                    }

                    RpcHide();
                    // Hiding on the server as well sends later frames into the branch above, so
                    // the amount is granted only once.
                    topdownActor.bodyRenderer.enabled = false;
                }
                else
                {
                    transform.Translate(v3d.normalized * 10 * Time.deltaTime);
                }
            }
            else
            {
                // Lock-on is considered only while falling at rest height and is gated by
                // collisionTimer; a target 12 or more units away is not acquired.
                if (yVelocity < 0 && localY <= 0.0625f && collisionTimer.Update(Time.deltaTime))
                {
                    if ((target.transform.position - transform.position).magnitude < 12)
                        acquired = target;
                }
                // Friction on the ground is ten times stronger, 30 units per second squared
                // instead of 3.
                if (yVelocity < 0 && localY <= 0.0625f)
                {
                    moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, 3 * Time.deltaTime * 10);
                }
                else
                {
                    moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, 3 * Time.deltaTime);
                }

                // A raycast against the tile layer, as long as the velocity, blocks moves into
                // walls, so the piece stops instead of passing through.
                if (!Physics2D.Raycast(transform.position, moveVelocity.normalized, moveVelocity.magnitude, CombatManager.TileLayerMask))
                {
                    transform.Translate(moveVelocity * Time.deltaTime);
                }

            }
        }

        if (isClient)
        {
            // Gravity is 25 units per second squared. For example, a jump of 8 rises about 8²/50 =
            // 1.28 above rest before localY is clamped back to 0.0625.
            yVelocity += 1 * -25 * Time.deltaTime;
            localY += yVelocity * Time.deltaTime;

            if (yVelocity < 0 && localY <= 0.0625f)
            {
                localY = 0.0625f;
            }
        }

        // The body sprite is offset by localY plus a sine term of angle scaled by 0.15.
        float sinValue = Mathf.Sin(angle) * 0.15f + 0.0625f;
        topdownActor.body.localPosition = new Vector3(0, localY + sinValue, 0);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        managedExpInstances.Add(gameObject);
        // ignoreAdjustment가 아니면 접속 인원(1~3)으로 경험치를 나눔.
        if (!ignoreAdjustment)
        {
            // For example, amount 100 with two connections becomes 50, and five connections are
            // capped at 3, giving 33.
            int targetAmount = NetworkServer.connections.Count;

            if (targetAmount > 3)
            {
                targetAmount = 3;
            }
            if (targetAmount < 1)
            {
                targetAmount = 1;
            }

            amount = Mathf.RoundToInt(amount / (float)targetAmount);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only the owning client, the target's, sees the piece; other clients draw it fully
        // transparent.
        if (isOwned)
        {
            spriteRenderer.color = new Color(1, 1, 1, 1);
        }
        else
        {
            spriteRenderer.color = new Color(1, 1, 1, 0);
        }
    }

    public void AddPhysicalForce(Vector2 move, float jump)
    {
        moveVelocity = move;
        yVelocity = jump;

        // The server keeps its own copy for horizontal motion and forwards both values, because
        // clients run the vertical simulation.
        RpcAddPhysicalForce(move, jump);
    }

    [ClientRpc]
    void RpcAddPhysicalForce(Vector2 move, float jump)
    {
        moveVelocity = move;
        yVelocity = jump;
    }

    [ClientRpc]
    void RpcHide()
    {
        topdownActor.bodyRenderer.enabled = false;
    }

    [TargetRpc]
    void TargetAcquire(NetworkConnectionToClient conn)
    {
        if (acquireSoundEvent)
        {
            acquireSoundEvent.Play();
        }

        if (acquireFxPrefab)
        {
            // The effect spawns at the piece and is raised to the actor's center height.
            SpriteFx.Pool.Spawn(acquireFxPrefab, transform.position).SetBodyYPos(topdownActor.CenterYPos);
        }
    }
}
