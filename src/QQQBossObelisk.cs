/*
 * Server-driven hazard. The summoner calls Initialize before spawning, OnStartServer starts the
 * pulse loop, and each pulse sends its cells to clients as warnings, waits, then sends the fx and
 * applies the damage on the server. Damage is credited to the owning summoner and scaled from its
 * standard damage, and nothing is struck once that owner is gone or dead. RequestDestroy stops the
 * loop, plays the crumble fx and despawns the obelisk after destroyDelay. destroyRequested blocks
 * a second request and cancels a pulse that is still in its warning.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// An obelisk that the QQQ boss's obelisk summoner installs on a cell of the diamond grid. Its
/// installation strikes attackRadius around it after warningTime (done by the summoner). Standing,
/// it pulses now and then: after a warning on the cells in line with it along both grid axes, those
/// cells are struck. It crumbles when its summoner asks (RequestDestroy).
/// </summary>
public class QQQBossObelisk : NetworkBehaviour
{
    /// <summary>
    /// attackRadius is also the strike radius of a pulse cell when no environment is set (see
    /// GetCellRadius).
    /// </summary>
    [Header("Install")]
    public float attackRadius = 1.5f;
    public float warningTime = 1f;
    public GameObject warningFxPrefab;

    [Header("Pulse")]
    public float firstPulseDelay = 3f;
    public float pulseInterval = 6f;
    public float pulseWarningTime = 1f;
    /// <summary>
    /// With 2, a pulse covers at most 1 + 4 × 2 = 9 cells, fewer where an arm runs off the grid.
    /// </summary>
    public int pulseArmLength = 2;
    /// <summary>
    /// Multiplies the owner's RequestStandardDamage, so at 0.5 each struck cell deals half of it.
    /// </summary>
    public float pulseDamageRatio = 0.5f;
    public GameObject pulseFxPrefab;

    [Header("Destroy")]
    public float destroyDelay = 0.5f;
    public GameObject destroyFxPrefab;

    private BossEnvironment_QQBoss environment;
    private Unit_QQQBossObeliskSummoner owner;
    private Coroutine pulseCoroutine;
    private bool destroyRequested;

    /// <summary>
    /// Static buffer shared by every obelisk. A strike reads it through without yielding, and it
    /// holds at most 20 colliders per strike.
    /// </summary>
    private static readonly Collider2D[] colliders = new Collider2D[20];

    /// <summary>
    /// Server only, before the obelisk is spawned.
    /// </summary>
    public void Initialize(BossEnvironment_QQBoss environment, Unit_QQQBossObeliskSummoner owner)
    {
        this.environment = environment;
        this.owner = owner;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The loop runs only on the server; clients see pulses only through the RPCs.
        pulseCoroutine = StartCoroutine(PulseCoroutine());
    }

    /// <summary>
    /// Server only: stops pulsing and removes the obelisk after a short crumble.
    /// </summary>
    public void RequestDestroy()
    {
        // Clients return here, and a repeat call does nothing, so the fx and the despawn happen
        // only once.
        if (!isServer || destroyRequested)
        {
            return;
        }

        destroyRequested = true;

        if (pulseCoroutine != null)
        {
            StopCoroutine(pulseCoroutine);
            pulseCoroutine = null;
        }

        RpcCreateDestroyFx();
        StartCoroutine(DestroyCoroutine());
    }

    private IEnumerator DestroyCoroutine()
    {
        yield return new WaitForSeconds(destroyDelay);
        // Despawns the obelisk on the server and on every client.
        NetworkServer.Destroy(gameObject);
    }

    private IEnumerator PulseCoroutine()
    {
        yield return new WaitForSeconds(firstPulseDelay);

        while (!destroyRequested)
        {
            // With the default values, the first warning comes at 3 s and its strike at 4 s, and
            // each later cycle takes pulseWarningTime + pulseInterval = 7 s, so the next warning
            // comes at 10 s.
            List<Vector3> cells = GetPulseCells();
            if (cells.Count > 0)
            {
                RpcCreatePulseWarning(cells.ToArray(), pulseWarningTime);
                yield return new WaitForSeconds(pulseWarningTime);

                // A destroy request during the warning ends the loop before the strike, so players
                // never take damage from a crumbling obelisk.
                if (destroyRequested)
                {
                    yield break;
                }

                RpcCreatePulseFx(cells.ToArray());
                foreach (Vector3 cell in cells)
                {
                    StrikeArea(cell, GetCellRadius());
                }
            }

            yield return new WaitForSeconds(pulseInterval);
        }
    }

    /// <summary>
    /// Its own cell and up to pulseArmLength cells each way along both grid axes.
    /// </summary>
    private List<Vector3> GetPulseCells()
    {
        List<Vector3> cells = new List<Vector3>();
        // With no environment, the pulse covers only the obelisk's own position.
        if (!environment)
        {
            cells.Add(transform.position);
            return cells;
        }

        // Snaps to the nearest cell, so the pulse lines up with the grid even if the obelisk
        // stands off a cell's center.
        Vector2Int center = environment.GetNearestDiamondCellIndex(transform.position);
        cells.Add(environment.GetDiamondCellCenter(center.x, center.y));

        Vector2Int[] axes = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
        foreach (Vector2Int axis in axes)
        {
            for (int i = 1; i <= pulseArmLength; i++)
            {
                Vector2Int index = center + axis * i;
                // Each index is checked on its own, so a grid edge trims only the cells that fall
                // outside it.
                if (environment.IsDiamondCellIndexValid(index.x, index.y))
                {
                    cells.Add(environment.GetDiamondCellCenter(index.x, index.y));
                }
            }
        }

        return cells;
    }

    private float GetCellRadius()
    {
        // Half the cell size, for example 0.75 for a cell size of 1.5.
        return environment ? environment.diamondCellSize * 0.5f : attackRadius;
    }

    private void StrikeArea(Vector2 center, float radius)
    {
        // Damage is built from the owner, so without a living owner nothing is struck.
        if (!owner || owner.IsDead)
        {
            return;
        }

        // The set is new for each call, so a target with several hitboxes takes one hit per cell,
        // but it can take another hit from a neighbouring cell's circle.
        HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(center, radius, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            if (!colliders[i] || !colliders[i].TryGetComponent(out Hitbox hitbox))
            {
                continue;
            }

            CombatBehaviour target = hitbox.GetCombatBehaviour();
            // Add runs before the owner test, so the owner is also recorded and then skipped.
            if (!target || !hitTargets.Add(target) || target == owner)
            {
                continue;
            }

            // The hit point is the collider's point closest to the cell center.
            DamageInstance damage = DamageInstance.GetDamage(owner, "ObeliskPulse", colliders[i].ClosestPoint(center),
                owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), owner.RequestStandardDamage() * pulseDamageRatio,
                EDamageType.Slice, EDamageFromType.DirectAttack, Vector2.zero, 1);
            target.ApplyDamage(damage);
        }
    }

    [ClientRpc]
    private void RpcCreatePulseWarning(Vector3[] cells, float time)
    {
        // Clients that should not see this owner's attack warnings get none; with no CombatManager
        // the warning is always shown.
        if (CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(owner))
        {
            return;
        }

        float radius = GetCellRadius();
        foreach (Vector3 cell in cells)
        {
            AOEWarningFactory.CreateAoe_Circle(cell, cell, AOEWarningFactory.HostileWarningColor, radius, time);
        }
    }

    [ClientRpc]
    private void RpcCreatePulseFx(Vector3[] cells)
    {
        // The fx are only visual, so they are skipped when there is no prefab or no pool.
        if (!pulseFxPrefab || SpriteFx.Pool == null)
        {
            return;
        }

        foreach (Vector3 cell in cells)
        {
            SpriteFx.Pool.Spawn(pulseFxPrefab, cell, null);
        }
    }

    [ClientRpc]
    private void RpcCreateDestroyFx()
    {
        if (destroyFxPrefab && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(destroyFxPrefab, transform.position, null);
        }
    }
}
