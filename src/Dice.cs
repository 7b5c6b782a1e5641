/*
 * Simulates a networked dice pickup on the server. It falls under gravity and slides with
 * friction. After it has rested on the ground long enough, a target within 12 units becomes its
 * collector; it then homes in and grants its dice on contact. It is then hidden on all clients,
 * the acquire sound plays for the target, and it despawns a second later. A static list tracks
 * server instances so they can all be cleared at once.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class Dice : NetworkBehaviour
{
    [Header("Physics")]
    public float yVelocity;
    public Vector2 moveVelocity;

    public GameObject acquireFxPrefab;

    /// <summary>
    /// Filled in OnStartServer; ClearDiceInstances destroys every listed object and empties the
    /// list.
    /// </summary>
    public static List<GameObject> managedDiceInstances = new List<GameObject>();

    public static void ClearDiceInstances()
    {
        foreach(var instance in managedDiceInstances)
        {
            Destroy(instance);
        }
        managedDiceInstances.Clear();
    }

    public UnitAvatar target;

    private UnitAvatar acquired;

    TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];

    public SpriteRenderer spriteRenderer;

    private TopdownActorRenderingMetadata topdownActor;

    public int amount = 1;

    private float angle;
    private float localY;
    private Timer collisionTimer = new Timer(0.2f);

    [Header("Destroy")]
    private Timer waitDestroyTimer = new Timer(1f);

    public FMODUnity.StudioEventEmitter acquireSoundEvent;

    private void Awake()
    {
        topdownActor = GetComponent<TopdownActorRenderingMetadata>();
        // 0.0625 is the resting ground height that the landing checks and the bob use.
        localY = 0.0625f;
    }

    [ServerCallback]
    void Update()
    {
        if(!NetworkServer.active)
        {
            return;
        }
        // A dice with no target is despawned at once.
        if (!target)
        {
            NetworkServer.Destroy(gameObject);
            return;
        }

        // A disabled body means the dice was collected; it waits about one second before
        // despawning, probably so the hide RPC and effects can play.
        if (!topdownActor.bodyRenderer.enabled)
        {
            if(waitDestroyTimer.Update(Time.deltaTime))
            {
                NetworkServer.Destroy(gameObject);
            }
            return;
        }

        //Follow
        if (acquired)
        {
            Vector3 toAcquired = acquired.transform.position - transform.position;
            
            // Contact is within 0.8 units; only a PlayerAvatar receives the dice, and only when
            // amount is positive.
            if (toAcquired.magnitude < 0.8f)
            {
                if(amount > 0)
                {
                    if(acquired is PlayerAvatar player)
                    {
                        player.AddDice(amount);
                    }
                }
                // A null connection means the target is on the host, so the sound is played
                // directly instead of through a TargetRpc.
                if(target.connectionToClient == null)
                {
                    //target is local
                    if(acquireSoundEvent)
                    {
                        acquireSoundEvent.Play();
                    }
                }
                else
                {
                    TargetAcquire(target.connectionToClient);
                }

                RpcHide();
                // Hiding on the server too sends every later Update into the wait-and-despawn
                // branch.
                topdownActor.bodyRenderer.enabled = false;
            }
            else
            {
                // Homes in at 10 units per second.
                transform.Translate(toAcquired.normalized * 10f * Time.deltaTime);
            }
        }
        //Idle
        else
        {
            // Gravity is 25 units per second squared; a jump of 5 rises for 0.2 s and peaks 0.5
            // above the start.
            yVelocity += -25f * Time.deltaTime;
            localY += yVelocity * Time.deltaTime;
            // The collision timer advances only on frames spent falling onto the ground, so a
            // bouncing dice waits longer before it can be collected.
            if(yVelocity < 0f && localY <= 0.0625f)
            {
                if(collisionTimer.Update(Time.deltaTime))
                {
                    if((target.transform.position - transform.position).magnitude < 12f)
                    {
                        acquired = target;
                    }
                }
                localY = 0.0625f;
            }

            if(yVelocity < 0f && localY <= 0.0625f)
            {
                // Ground friction is ten times air friction: a speed of 3 stops in 0.1 s on the
                // ground and in 1 s in the air.
                moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, 3f * Time.deltaTime * 10f);
            }
            else
            {
                moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, 3f * Time.deltaTime);
            }

            // The ray length is the current speed, so the dice stops sliding once a tile lies
            // within one second of travel.
            if(!Physics2D.Raycast(transform.position, moveVelocity.normalized, moveVelocity.magnitude, CombatManager.TileLayerMask))
            {
                transform.Translate(moveVelocity * Time.deltaTime);
            }
        }

        // The bob is added on top of localY when the body is positioned.
        float bob = Mathf.Sin(angle) * 0.15f + 0.0625f;

        topdownActor.body.localPosition = new Vector3(0f, localY + bob, 0f);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        managedDiceInstances.Add(gameObject);
    }


    public override void OnStartClient()
    {
        base.OnStartClient();

        // The owning client sees the dice fully opaque; every other client sees it at 25 percent
        // alpha.
        if(isOwned)
        {
            spriteRenderer.color = new Color(1f, 1f, 1f, 1f);
        }
        else
        {
            spriteRenderer.color = new Color(1f, 1f, 1f, 0.25f);
        }
    }

    /// <summary>
    /// Replaces both velocities instead of adding to them.
    /// </summary>
    public void AddPhysicalForce(Vector2 move, float jump)
    {
        moveVelocity = move;
        yVelocity = jump;
    }

    [ClientRpc]
    void RpcHide()
    {
        if(acquireFxPrefab)
        {
            SpriteFx spriteFx = SpriteFx.Pool.Spawn(acquireFxPrefab, transform.position);
            spriteFx.SetBodyYPos(topdownActor.CenterYPos);
        }
        topdownActor.bodyRenderer.enabled = false;
    }

    [TargetRpc]
    void TargetAcquire(NetworkConnectionToClient conn)
    {
        if(acquireSoundEvent)
        {
            acquireSoundEvent.Play();
        }
    }
}
