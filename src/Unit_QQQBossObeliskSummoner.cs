/*
 * Runs a server-driven loop in which a summoner picks a diamond grid cell near a random living
 * player, shows clients a warning there, then damages that area and spawns an obelisk on it.
 * DoSummonerWork checks CanDoSummonerWork, finds a cell through TryGetInstallAttackPosition, marks
 * it as pending and starts InstallAttackCoroutine. The coroutine waits the prefab's warning time,
 * attacks, spawns the obelisk, clears the pending mark and returns clients to Idle. Initialize
 * must run first, because without an environment CanDoSummonerWork stays false. Die and
 * OnStopServer cancel the running install and destroy owned obelisks.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_QQQBossObeliskSummoner : UnitAvatar
{
    /// <summary>
    /// One static buffer shared by every summoner for overlap results, so at most 20 colliders can
    /// be read from a single query.
    /// </summary>
    private static readonly Collider2D[] colliders = new Collider2D[20];

    [System.Serializable]
    public enum EState
    {
        Idle,
        Cast
    }

    /// <summary>
    /// Set only through RpcChangeState, so each client holds the value the server last sent; it
    /// drives the IDLE to CAST animation edge.
    /// </summary>
    public EState CurrentState;

    [Header("Obelisk")]
    public QQQBossObelisk obeliskPrefab;
    public int maxObeliskCount = 2;

    [Header("Install Attack")]
    public float installAttackDamageRatio = 1f;
    public float installTargetRadius = 3f;
    public int installTargetSampleAttempts = 20;

    private Unit_QQQBoss owner;
    private BossEnvironment_QQBoss bossEnvironmentOnServer;
    private readonly List<QQQBossObelisk> obelisks = new List<QQQBossObelisk>();
    private Coroutine installCoroutine;
    private SpriteFx installAttackWarning;
    /// <summary>
    /// While true, pendingInstallPosition counts as occupied for placement searches, covering the
    /// window between picking a cell and the obelisk existing.
    /// </summary>
    private bool hasPendingInstallPosition;
    private Vector2 pendingInstallPosition = Vector2.zero;

    public int InstalledObeliskCount => obelisks.Count;
    public bool IsInstallingObelisk => installCoroutine != null;
    /// <summary>
    /// Needs Initialize to have set the environment, a prefab, room under maxObeliskCount and no
    /// install already running.
    /// </summary>
    public bool CanDoSummonerWork => !IsDead && bossEnvironmentOnServer && obeliskPrefab
                                  && InstalledObeliskCount < maxObeliskCount && !IsInstallingObelisk;

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> fSMTransitionData = base.SetAnimationTransition();
        // Only the IDLE to CAST edge is added here, taken while CurrentState is Cast.
        fSMTransitionData.Add(new FSMTransitionMetadata("IDLE", "CAST",
            new FSMTransitionCriteria(() => CurrentState == EState.Cast),
            false));
        return fSMTransitionData;
    }

    [Server]
    public void Initialize(Unit_QQQBoss owner, BossEnvironment_QQBoss environment)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBossObeliskSummoner::Initialize(Unit_QQQBoss,BossEnvironment_QQBoss)' called when server was not active");
            return;
        }
        // When owner is set, free-cell searches ask owner for occupied positions instead of this
        // summoner alone.
        this.owner = owner;
        bossEnvironmentOnServer = environment;
    }

    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        // Stopping the coroutine before KillObelisks keeps it from spawning a new obelisk after
        // the list is cleared.
        StopInstallWork();
        KillObelisks();
        base.Die(hitLevel, diedFrom);
    }

    public override void OnStopServer()
    {
        StopInstallWork();
        KillObelisks();
        base.OnStopServer();
    }

    protected override void OnDestroy()
    {
        // Runs on clients as well, returning a still-active pooled warning effect.
        ClearInstallAttackWarning();
        base.OnDestroy();
    }

    [Server]
    public void DoSummonerWork()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBossObeliskSummoner::DoSummonerWork()' called when server was not active");
            return;
        }
        if (!CanDoSummonerWork)
            return;

        if (!TryGetInstallAttackPosition(out Vector2 attackPosition))
            return;

        // Recorded before the coroutine starts so GetOccupiedObeliskPositions reports this cell
        // during the warning delay.
        pendingInstallPosition = attackPosition;
        hasPendingInstallPosition = true;

        RpcChangeState(EState.Cast);
        installCoroutine = StartCoroutine(InstallAttackCoroutine(attackPosition));
    }

    /// <summary>
    /// Appends to results without clearing them; destroyed obelisks are skipped.
    /// </summary>
    public void GetOccupiedObeliskPositions(List<Vector2> results)
    {
        foreach (QQQBossObelisk obelisk in obelisks)
        {
            if (obelisk)
                results.Add(obelisk.transform.position);
        }

        if (hasPendingInstallPosition)
            results.Add(pendingInstallPosition);
    }

    [ClientRpc]
    private void RpcChangeState(EState state)
    {
        CurrentState = state;
    }

    private bool TryGetInstallAttackPosition(out Vector2 attackPosition)
    {
        // Only players whose spawner and avatar exist and whose avatar is alive can be targeted.
        List<PlayerAvatar> playerList = new List<PlayerAvatar>();
        foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
        {
            if (!playerSpawner || !playerSpawner.PlayerAvatar || playerSpawner.PlayerAvatar.IsDead)
                continue;
            playerList.Add(playerSpawner.PlayerAvatar);
        }

        if (playerList.Count == 0 || !bossEnvironmentOnServer)
        {
            attackPosition = transform.position;
            return false;
        }

        PlayerAvatar playerAvatar = playerList.GetRandom();
        if (!TryGetRandomGridCellAroundPosition(playerAvatar.transform.position,
                out Vector2Int targetIndex, out Vector2 sampledPosition))
        {
            attackPosition = transform.position;
            return false;
        }

        if (!TryFindFreeInstallCellIndex(targetIndex, sampledPosition,
                out Vector2Int installIndex))
        {
            attackPosition = transform.position;
            return false;
        }

        attackPosition = bossEnvironmentOnServer.GetDiamondCellCenter(installIndex.x, installIndex.y);
        return true;
    }

    private bool TryGetRandomGridCellAroundPosition(Vector2 basePosition,
        out Vector2Int cellIndex, out Vector2 sampledPosition)
    {
        // Samples up to installTargetSampleAttempts points in a disk of radius installTargetRadius
        // around the player and keeps the first one that maps to a grid cell; with zero attempts
        // this always fails.
        for (int i = 0; i < installTargetSampleAttempts; i++)
        {
            sampledPosition = basePosition + (Vector2)Random.insideUnitCircle * installTargetRadius;
            if (bossEnvironmentOnServer.TryGetDiamondCellIndex(sampledPosition, out cellIndex))
                return true;
        }

        cellIndex = Vector2Int.zero;
        // On failure the outputs are placeholders that the caller does not use.
        sampledPosition = basePosition;
        return false;
    }

    private bool TryFindFreeInstallCellIndex(Vector2Int targetIndex, Vector2 targetPosition,
        out Vector2Int installIndex)
    {
        installIndex = targetIndex;

        List<Vector2> occupiedPositions = new List<Vector2>();
        if (owner)
            owner.GetOccupiedObeliskPositions(occupiedPositions);
        else
            GetOccupiedObeliskPositions(occupiedPositions);

        HashSet<Vector2Int> occupiedIndices = new HashSet<Vector2Int>();
        foreach (Vector2 occupiedPosition in occupiedPositions)
        {
            // Positions are snapped to their nearest cell so occupancy is compared by index.
            occupiedIndices.Add(bossEnvironmentOnServer.GetNearestDiamondCellIndex(occupiedPosition));
        }

        if (!occupiedIndices.Contains(targetIndex))
            return true;

        // Searches outward in square rings, up to the larger grid dimension, when the target cell
        // is taken.
        int maxRadius = Mathf.Max(bossEnvironmentOnServer.diamondGridWidth,
            bossEnvironmentOnServer.diamondGridHeight);
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            bool foundSpot = false;
            float bestDistanceSqr = float.MaxValue;

            for (int y = targetIndex.y - radius; y <= targetIndex.y + radius; y++)
            {
                for (int x = targetIndex.x - radius; x <= targetIndex.x + radius; x++)
                {
                    // A cell is on the ring when it lies on the square's border; for radius 1
                    // around (5,5) that is the 8 cells with x and y in 4..6 except (5,5), and
                    // inner cells were visited by earlier rings.
                    bool onRing = x == targetIndex.x - radius || x == targetIndex.x + radius
                                                               || y == targetIndex.y - radius
                                                               || y == targetIndex.y + radius;
                    if (!onRing)
                        continue;

                    if (!bossEnvironmentOnServer.IsDiamondCellIndexValid(x, y))
                        continue;

                    Vector2Int candidateIndex = new Vector2Int(x, y);
                    if (occupiedIndices.Contains(candidateIndex))
                        continue;

                    Vector2 candidatePosition = bossEnvironmentOnServer.GetDiamondCellCenter(x, y);
                    // Within a ring, the free cell whose center is nearest the sampled point, not
                    // the player, is kept.
                    float distanceSqr = (candidatePosition - targetPosition).sqrMagnitude;
                    if (distanceSqr >= bestDistanceSqr)
                        continue;

                    bestDistanceSqr = distanceSqr;
                    installIndex = candidateIndex;
                    foundSpot = true;
                }
            }

            // The first ring holding any free valid cell wins, even if an outer ring has a cell
            // nearer in world space.
            if (foundSpot)
                return true;
        }

        // Every ring is full or invalid, so no install happens.
        return false;
    }

    private IEnumerator InstallAttackCoroutine(Vector2 attackPosition)
    {
        RpcCreateInstallAttackWarning(attackPosition);

        yield return new WaitForSeconds(obeliskPrefab.warningTime);

        AttackInstallArea(attackPosition);
        // The area is damaged even when CreateObelisk then declines, for example because the cap
        // was reached meanwhile.
        CreateObelisk(attackPosition);

        hasPendingInstallPosition = false;
        installCoroutine = null;
        RpcChangeState(EState.Idle);
    }

    private void StopInstallWork()
    {
        // On clients this does nothing, so only the server cancels and notifies.
        if (!isServer)
            return;

        if (installCoroutine != null)
        {
            StopCoroutine(installCoroutine);
            installCoroutine = null;
        }
        hasPendingInstallPosition = false;

        // Clients drop the warning and go Idle even when no install was running.
        RpcClearInstallAttackWarning();
        RpcChangeState(EState.Idle);
    }

    private void AttackInstallArea(Vector2 attackPosition)
    {
        int hitCount = BratavexPhysics2D.OverlapCircle(attackPosition, obeliskPrefab.attackRadius,
            colliders, CombatManager.Topdown1FLayerMask);

        // A unit with several hitboxes in the circle is hit once, because HashSet.Add returns
        // false for a repeat.
        HashSet<CombatBehaviour> damagedUnits = new HashSet<CombatBehaviour>();
        for (int i = 0; i < hitCount; i++)
        {
            if (!colliders[i] || !colliders[i].TryGetComponent<Hitbox>(out Hitbox hitbox))
                continue;

            CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
            if (!combatBehaviour || !damagedUnits.Add(combatBehaviour))
                continue;

            // Dead units and this summoner are skipped; behaviours that are not UnitAvatar are
            // always damaged.
            if (combatBehaviour is UnitAvatar unitAvatar && (unitAvatar.IsDead || unitAvatar == this))
                continue;

            // The damage point is the spot on the collider closest to the circle's center.
            Vector2 hitPosition = colliders[i].ClosestPoint(attackPosition);
            DamageInstance damageInstance = DamageInstance.GetDamage(this,
                "ObeliskSummonerInstallAttack",
                hitPosition,
                GetHostileFactionLayers(),
                RequestStandardDamage() * installAttackDamageRatio,
                EDamageType.Slice,
                EDamageFromType.DirectAttack,
                Vector2.zero,
                25);
            combatBehaviour.ApplyDamage(damageInstance);
        }
    }

    private void CreateObelisk(Vector2 position)
    {
        if (!obeliskPrefab || !bossEnvironmentOnServer || InstalledObeliskCount >= maxObeliskCount)
            return;

        // Parented to the summoner's parent, so the obelisk is not a child of the summoner's
        // transform.
        GameObject obeliskObject = Instantiate(obeliskPrefab.gameObject, position, Quaternion.identity, transform.parent);
        QQQBossObelisk obelisk = obeliskObject.GetComponent<QQQBossObelisk>();
        if (!obelisk)
        {
            Destroy(obeliskObject);
            return;
        }

        // Initialized before NetworkServer.Spawn so its setup is in place when it is spawned to
        // clients.
        obelisk.Initialize(bossEnvironmentOnServer, this);
        NetworkServer.Spawn(obeliskObject);
        // Listed only after a successful spawn; the list size is what maxObeliskCount limits.
        obelisks.Add(obelisk);
    }

    private void KillObelisks()
    {
        if (!isServer)
            return;

        // Iterates backwards so RemoveAt does not shift entries not yet visited.
        for (int i = obelisks.Count - 1; i >= 0; i--)
        {
            QQQBossObelisk obelisk = obelisks[i];
            if (!obelisk)
            {
                obelisks.RemoveAt(i);
                continue;
            }

            obelisk.RequestDestroy();
        }

        obelisks.Clear();
    }

    [ClientRpc]
    private void RpcCreateInstallAttackWarning(Vector2 attackPosition)
    {
        // Clearing first keeps at most one warning per summoner on each client.
        ClearInstallAttackWarning();

        if (!obeliskPrefab || !obeliskPrefab.warningFxPrefab)
            return;

        // With no CombatManager the warning always shows; otherwise CheckAttackWarningVisible
        // decides.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
            installAttackWarning = SpriteFx.Pool.Spawn(obeliskPrefab.warningFxPrefab, attackPosition);
    }

    [ClientRpc]
    private void RpcClearInstallAttackWarning()
    {
        ClearInstallAttackWarning();
    }

    private void ClearInstallAttackWarning()
    {
        if (installAttackWarning)
        {
            installAttackWarning.Despawn();
            installAttackWarning = null;
        }
    }
}
