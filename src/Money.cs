using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// A coin dropped in the world. It is thrown up and out, lands, and then flies to the nearest
/// living player, who gets its amount.
/// </summary>
public class Money : NetworkBehaviour
{
    public static List<GameObject> managedMoneyInstances = new List<GameObject>();

    public int amount = 10;

    [Header("Visual")]
    // Raised above the ground while the coin is in the air.
    public Transform body;
    public GameObject acquireFxPrefab;
    public StudioEventEmitter acquireSoundEvent;

    [Header("Physics")]
    public float yVelocity;
    public Vector2 moveVelocity;
    // How close a player must be for a landed coin to fly to them.
    public float attractRadius = 6f;

    private const float GroundY = 0.0625f;
    private float localY = GroundY;
    private UnitAvatar acquired;
    private bool consumed;

    public static void ClearMoneyInstances()
    {
        foreach (GameObject item in managedMoneyInstances)
        {
            if (item)
            {
                Destroy(item);
            }
        }
        managedMoneyInstances.Clear();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        managedMoneyInstances.Add(gameObject);
    }

    private void OnDestroy()
    {
        managedMoneyInstances.Remove(gameObject);
    }

    public void AddPhysicalForce(Vector2 move, float jump)
    {
        moveVelocity = move;
        yVelocity = jump;

        if (isServer)
        {
            RpcAddPhysicalForce(move, jump);
        }
    }

    [ClientRpc]
    private void RpcAddPhysicalForce(Vector2 move, float jump)
    {
        moveVelocity = move;
        yVelocity = jump;
    }

    private bool Landed => yVelocity < 0 && localY <= GroundY;

    private void Update()
    {
        // The height is simulated everywhere so the coin looks the same on every client.
        yVelocity -= 25f * Time.deltaTime;
        localY = Mathf.Max(GroundY, localY + yVelocity * Time.deltaTime);
        if (body)
        {
            body.localPosition = new Vector3(0, localY, 0);
        }

        if (!isServer || consumed)
        {
            return;
        }

        if (acquired)
        {
            Vector3 toTarget = acquired.transform.position - transform.position;
            if (toTarget.magnitude < 0.8f)
            {
                consumed = true;
                acquired.AddMoney(amount);
                RpcAcquired(transform.position);
                NetworkServer.Destroy(gameObject);
            }
            else
            {
                transform.Translate(toTarget.normalized * 10f * Time.deltaTime);
            }
            return;
        }

        // Friction is much stronger once the coin is on the ground.
        moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, (Landed ? 30f : 3f) * Time.deltaTime);
        transform.Translate(moveVelocity * Time.deltaTime);

        if (Landed)
        {
            acquired = FindNearestPlayer();
        }
    }

    private UnitAvatar FindNearestPlayer()
    {
        UnitAvatar nearest = null;
        float nearestDistance = attractRadius;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar || spawner.PlayerAvatar.IsDead)
            {
                continue;
            }

            float distance = Vector2.Distance(spawner.PlayerAvatar.transform.position, transform.position);
            if (distance <= nearestDistance)
            {
                nearest = spawner.PlayerAvatar;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    [ClientRpc]
    private void RpcAcquired(Vector3 position)
    {
        if (acquireSoundEvent)
        {
            acquireSoundEvent.Play();
        }

        if (acquireFxPrefab)
        {
            SpriteFx.Pool.Spawn(acquireFxPrefab, position, null);
        }
    }
}
