/*
 * Runs a networked gun that the server raises, fires and lowers again, while clients follow
 * through a synced flag and an RPC. Up and Fire set isUp and restart downTimer, and the server's
 * Update lowers the gun when that timer reports completion. Fire spawns bullets from a coroutine
 * and sends RpcFireAnimation, so each client's animator passes through FIRE. The animator reads
 * isUp and the fire trigger through the transitions built in Start.
 */
using Mirror;
using System.Collections;
using UnityEngine;
using System.Runtime.InteropServices;

public class LibraryGuardZigzagGun : NetworkBehaviour
{
    public GameObject zigzagBulletPrefab;

    public Vector2 attackStartPos = new Vector2(0.5f, 0f);
    public Vector2 attackDirection = Vector2.right;

    public Timer downTimer = new Timer(1f);

    [SyncVar]
    public bool isUp;

    /// <summary>
    /// Writing through this property lets Mirror mark the variable dirty and send it to clients;
    /// assigning isUp directly would not sync.
    /// </summary>
    public bool NetworkisUp
    {
        get => isUp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isUp, 1uL, null);
    }

    public Animator2D_Basic animator2D;
    public Trigger fireTrigger = new Trigger();

    void Start()
    {
        System.Collections.Generic.List<FSMTransitionMetadata> transitions = new System.Collections.Generic.List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "UP", new FSMTransitionCriteria(() => isUp), false),
            new FSMTransitionMetadata("UP", "UP_LOOP", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("UP_LOOP", "FIRE", new FSMTransitionCriteria(fireTrigger.IsTriggered), false),
            new FSMTransitionMetadata("FIRE", "UP_LOOP", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("UP_LOOP", "DOWN", new FSMTransitionCriteria(() => !isUp), false),
            new FSMTransitionMetadata("DOWN", "IDLE", new FSMTransitionCriteria(() => true), true),
        };

        animator2D.SetTransition(transitions);
    }

    void Update()
    {
        // Only the server lowers the gun; clients receive the change through the synced flag.
        if (isServer)
        {
            if (isUp && downTimer.Update(Time.deltaTime))
            {
                NetworkisUp = false;
            }
        }
    }

    public void Up()
    {
        NetworkisUp = true;
        downTimer.SetTimer(0f);
    }

    public void OnDrawGizmos()
    {
        Vector2 start = (Vector2)transform.position + attackStartPos;
        Vector2 dir2 = (Vector2)transform.position + attackStartPos + (attackDirection * 20f);
        Gizmos.DrawLine(start, dir2);
    }

    public void Fire(UnitAvatar parent, long layer, float damage, int fireCount, System.Collections.Generic.List<CombatBehaviour> targetList)
    {
        NetworkisUp = true;
        downTimer.SetTimer(0f);

        StartCoroutine(FireCoroutine(parent, layer, damage, fireCount, targetList));

        RpcFireAnimation();
    }

    IEnumerator FireCoroutine(UnitAvatar parent, long layer, float damage, int fireCount, System.Collections.Generic.List<CombatBehaviour> targetList)
    {
        for (int i = 0; i < fireCount; i++)
        {
            // The muzzle position is read again for each shot, so bullets follow the gun if it
            // moves; with a fireCount of 5, the shots span 0.4 seconds.
            Vector2 wandPos = (Vector2)transform.position + attackStartPos;

            Bullet bullet = Bullet.Pool.Spawn(zigzagBulletPrefab, wandPos, false, EDamageFromType.DirectAttack, "ZigzagBullet", damage, 0, 0f, parent, layer, 0f, wandPos, wandPos + attackDirection, targetList);

            yield return new WaitForSeconds(0.1f);
        }
    }

    [ClientRpc]
    public void RpcFireAnimation()
    {
        fireTrigger.SetValue(true);
    }
}
