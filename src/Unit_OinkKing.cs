/*
 * Runs the boss's attack patterns on the server as coroutines and mirrors their visuals to clients
 * through RPCs. BeginAction admits a pattern only from Wait, sets the synced currentAction and
 * locks movement; EndAction restores Wait and movement, except while the gravity ball gun holds
 * the action. Gravity balls are plain transforms in a per-peer list: RPCs create and remove them
 * in the same order on each peer, and Update places them on a rotating circle around the boss.
 * Delayed area hits share ImpactCoroutine. On death the server stops the running pattern, clears
 * the balls and destroys the registered totems.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// The Oink King boss. Its AI (UnitAI_OinkKing) starts a pattern only while CurrentAction is Wait:
/// a bullet hell around itself, rocks falling along a line through the arena, a stone thrown at
/// the target, and gravity balls that orbit it and are then shot at the target one by one. Totems
/// its summon spell raises register here and crumble when the king dies.
/// </summary>
public class Unit_OinkKing : UnitAvatar
{
    [Header("Bullet Hell")]
    public GameObject bulletHellPrefab;
    public int bulletHellWaves = 6;
    public int bulletHellBulletCount = 12;
    public float bulletHellInterval = 0.4f;
    public float bulletHellTurnAngle = 15f;
    /// <summary>
    /// Height used for every bullet this boss spawns, whatever the pattern.
    /// </summary>
    public float fireHeight = 0.5f;

    [Header("Rock Fall")]
    public int rockFallCount = 7;
    public float rockFallGap = 1.5f;
    public float rockFallRadius = 1f;
    public float rockFallWarningTime = 0.8f;
    public float rockFallInterval = 0.1f;
    public float rockFallDamageRatio = 1f;
    public GameObject rockFallFxPrefab;

    [Header("Stone Attack")]
    public GameObject stonePrefab;
    public float stoneReadyTime = 0.5f;
    public float stoneDamageRatio = 1.5f;

    [Header("Gravity Ball")]
    public GameObject gravityBallPrefab;
    public GameObject gravityBallBulletPrefab;
    public float gravityBallOrbitRadius = 2f;
    public float gravityBallFireInterval = 0.2f;
    public float gravityBallDamageRatio = 0.75f;

    [Header("Gravity Explosion")]
    public float gravityExplosionRadius = 2.25f;
    public float gravityExplosionWarningTime = 1.2f;
    public float gravityExplosionScatter = 2f;
    public float gravityExplosionDamageRatio = 1.5f;
    public GameObject gravityExplosionFxPrefab;

    [SyncVar]
    public EBossUnitAction currentAction = EBossUnitAction.Wait;

    /// <summary>
    /// Server code assigns through this property, not the field, so the action change is replicated
    /// to clients.
    /// </summary>
    public EBossUnitAction NetworkcurrentAction
    {
        get => currentAction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentAction, 70368744177664uL, null);
    }

    public EBossUnitAction CurrentAction => currentAction;

    /// <summary>
    /// True while the gravity balls are being shot, on the server.
    /// </summary>
    public bool GravityBallGunActivated { get; private set; }

    /// <summary>
    /// Filled and emptied only by client RPCs, so each peer keeps its own copy; index 0 is always
    /// the next ball to be shot.
    /// </summary>
    private readonly List<Transform> gravityBalls = new List<Transform>();
    /// <summary>
    /// Accumulated degrees; it resets to zero whenever a new set of balls is raised.
    /// </summary>
    private float gravityBallAngle;
    private float gravityBallRotateSpeed;

    /// <summary>
    /// Starts empty, so AddTotem works before InitializeTotemPoints is called and simply leaves
    /// totems where they are.
    /// </summary>
    private Transform[] totemPoints = new Transform[0];
    private readonly List<Totem_Bullet> totems = new List<Totem_Bullet>();

    /// <summary>
    /// Holds only the pattern started through BeginAction; the ball gun and the impacts run as
    /// separate, untracked coroutines.
    /// </summary>
    private Coroutine actionCoroutine;
    /// <summary>
    /// Overlap buffer shared by every instance; each ImpactCoroutine reads only the count it gets
    /// back.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Subscribed only on the server, and removed in OnStopServer, so death cleanup runs where
        // the coroutines and totems are held.
        OnDie += OnDieHandler;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        OnDie -= OnDieHandler;
    }

    protected override void Update()
    {
        base.Update();

        // The balls circle the king on every peer.
        if (gravityBalls.Count > 0)
        {
            gravityBallAngle += gravityBallRotateSpeed * Time.deltaTime;
            // Even spacing: four balls sit 90 degrees apart, and all of them turn together by
            // rotateSpeed degrees a second.
            float step = 360f / gravityBalls.Count;
            for (int i = 0; i < gravityBalls.Count; i++)
            {
                // A ball destroyed elsewhere still counts toward the spacing, so the remaining
                // balls do not jump.
                if (gravityBalls[i])
                {
                    gravityBalls[i].position = transform.position + BratavexUtility.GetVector3FromAngle(gravityBallAngle + step * i) * gravityBallOrbitRadius;
                }
            }
        }
    }

    #region Bullet Hell

    /// <summary>
    /// Rings of bullets around the king, each ring turned a little from the last; the first ring
    /// is aimed at the target.
    /// </summary>
    public void BulletHell(TopdownActorRenderingMetadata target)
    {
        if (!BeginAction(EBossUnitAction.BulletHell))
        {
            return;
        }

        // With no target the aim falls back to the looking position; the angle is taken once,
        // here, for all waves.
        Vector3 aim = target ? target.transform.position : (Vector3)CurrentLookingPosition;
        actionCoroutine = StartCoroutine(BulletHellCoroutine(BratavexUtility.GetAngleFromVector(aim - transform.position)));
    }

    private IEnumerator BulletHellCoroutine(float startAngle)
    {
        for (int wave = 0; wave < bulletHellWaves; wave++)
        {
            // Each wave turns a little further, so the defaults give rings at 0, 15, 30 and so on
            // up to 75 degrees from the aim.
            float angle = startAngle + bulletHellTurnAngle * wave;
            for (int i = 0; i < bulletHellBulletCount; i++)
            {
                // Bullets are spread evenly round the full circle, so 12 bullets come out 30
                // degrees apart.
                FireBullet(bulletHellPrefab, transform.position, angle + 360f / bulletHellBulletCount * i, 1f);
            }

            yield return new WaitForSeconds(bulletHellInterval);
        }

        // The pattern lasts waves times interval, the last wait included, which is 6 × 0.4 = 2.4 s
        // with the defaults.
        EndAction();
    }

    #endregion

    #region Rock Fall

    /// <summary>
    /// Rocks fall one after another along the direction from the king, stopping at the edge of
    /// the boss zone.
    /// </summary>
    public void RockFall(Vector2 direction, Rect bossZone)
    {
        if (!BeginAction(EBossUnitAction.RockFall))
        {
            return;
        }

        // A zero direction falls back to right, so the line always has a unit step.
        actionCoroutine = StartCoroutine(RockFallCoroutine(direction.sqrMagnitude > 0f ? direction.normalized : Vector2.right, bossZone));
    }

    private IEnumerator RockFallCoroutine(Vector2 direction, Rect bossZone)
    {
        // The line starts where the king stands when the pattern begins and does not follow later
        // movement.
        Vector2 origin = transform.position;

        for (int i = 1; i <= rockFallCount; i++)
        {
            // Rocks start one gap out, not on the king, so the defaults place them 1.5, 3, … 10.5
            // units along the line.
            Vector2 point = origin + direction * rockFallGap * i;
            // An empty zone (no environment) does not limit the line.
            if (bossZone.width > 0f && !bossZone.Contains(point))
            {
                // The line is cut at the first point outside the zone, and no later rocks fall.
                break;
            }

            // Each impact runs as its own coroutine, so cancelling the pattern stops the rocks
            // still to come but not those already warned.
            StartCoroutine(ImpactCoroutine(point, rockFallRadius, rockFallWarningTime, rockFallDamageRatio, rockFallFxPrefab));
            RpcCreateWarning(point, rockFallRadius, rockFallWarningTime);

            yield return new WaitForSeconds(rockFallInterval);
        }

        // Waiting one more warning time lets the last rock land before the king returns to Wait.
        yield return new WaitForSeconds(rockFallWarningTime);

        EndAction();
    }

    #endregion

    #region Stone Attack

    /// <summary>
    /// A heavy stone thrown at the looking position.
    /// </summary>
    public void StoneAttack()
    {
        if (!BeginAction(EBossUnitAction.StoneAttack))
        {
            return;
        }

        actionCoroutine = StartCoroutine(StoneAttackCoroutine());
    }

    private IEnumerator StoneAttackCoroutine()
    {
        yield return new WaitForSeconds(stoneReadyTime);

        // The stone is aimed at the looking position as it is thrown, after the ready time.
        FireBullet(stonePrefab, transform.position, BratavexUtility.GetAngleFromVector(CurrentLookingPosition - (Vector2)transform.position), stoneDamageRatio);

        yield return new WaitForSeconds(0.3f);

        EndAction();
    }

    #endregion

    #region Gravity Ball

    /// <summary>
    /// Raises balls that orbit the king at rotateSpeed degrees a second until they are shot or
    /// cleared.
    /// </summary>
    public void CreateGravityBall(int count, float rotateSpeed)
    {
        if (!isServer)
        {
            return;
        }

        RpcCreateGravityBall(count, rotateSpeed);
    }

    [ClientRpc]
    private void RpcCreateGravityBall(int count, float rotateSpeed)
    {
        // Existing balls are destroyed first, so a second call replaces the set instead of adding
        // to it.
        DestroyGravityBalls();

        gravityBallAngle = 0f;
        gravityBallRotateSpeed = rotateSpeed;

        for (int i = 0; i < count; i++)
        {
            Transform ball;
            if (gravityBallPrefab)
            {
                ball = Instantiate(gravityBallPrefab, transform.position, Quaternion.identity).transform;
            }
            else
            {
                // Without a prefab, an empty GameObject still gives the orbit a position to shoot
                // from.
                ball = new GameObject("GravityBall").transform;
            }

            gravityBalls.Add(ball);
        }
    }

    /// <summary>
    /// Shoots the balls at the target one by one, each from where it orbits.
    /// </summary>
    public void GravityBallGun(Transform target)
    {
        // GravityBallGunActivated, not currentAction, guards the gun, so it can start while
        // another pattern runs and it overwrites currentAction.
        if (!isServer || GravityBallGunActivated)
        {
            return;
        }

        NetworkcurrentAction = EBossUnitAction.GravityBall;
        GravityBallGunActivated = true;
        StartCoroutine(GravityBallGunCoroutine(target));
    }

    private IEnumerator GravityBallGunCoroutine(Transform target)
    {
        while (gravityBalls.Count > 0)
        {
            // Always takes the first ball; RpcRemoveGravityBall then drops that same first ball on
            // every peer, so the next pass reaches the next one.
            Transform ball = gravityBalls[0];
            if (ball && target)
            {
                FireBullet(gravityBallBulletPrefab, ball.position, BratavexUtility.GetAngleFromVector(target.position - ball.position), gravityBallDamageRatio);
            }

            // The removal is sent even when nothing was fired, so the list keeps shrinking and the
            // loop ends.
            RpcRemoveGravityBall();

            yield return new WaitForSeconds(gravityBallFireInterval);
        }

        GravityBallGunActivated = false;
        // Returns to Wait only if nothing has replaced the action in the meantime.
        if (currentAction == EBossUnitAction.GravityBall)
        {
            NetworkcurrentAction = EBossUnitAction.Wait;
        }
    }

    [ClientRpc]
    private void RpcRemoveGravityBall()
    {
        if (gravityBalls.Count == 0)
        {
            return;
        }

        if (gravityBalls[0])
        {
            Destroy(gravityBalls[0].gameObject);
        }

        gravityBalls.RemoveAt(0);
    }

    public void ClearGravityBall()
    {
        if (!isServer)
        {
            return;
        }

        RpcClearGravityBall();
    }

    [ClientRpc]
    private void RpcClearGravityBall()
    {
        DestroyGravityBalls();
    }

    private void DestroyGravityBalls()
    {
        // Entries already destroyed are skipped, and the list is emptied either way.
        foreach (Transform ball in gravityBalls)
        {
            if (ball)
            {
                Destroy(ball.gameObject);
            }
        }

        gravityBalls.Clear();
    }

    /// <summary>
    /// Gravity wells collapse on the target after a warning; the first on its spot, the others
    /// around it. This runs beside the other patterns.
    /// </summary>
    public void GravityBallExplosion(int count, UnitAvatar target)
    {
        if (!isServer || !target)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            // The first well lands exactly on the target; the others land at random points up to
            // gravityExplosionScatter units around it.
            Vector2 point = (Vector2)target.transform.position + (i == 0 ? Vector2.zero : Random.insideUnitCircle * gravityExplosionScatter);
            // Not tied to currentAction or actionCoroutine, so it neither waits for Wait nor
            // blocks other patterns.
            StartCoroutine(ImpactCoroutine(point, gravityExplosionRadius, gravityExplosionWarningTime, gravityExplosionDamageRatio, gravityExplosionFxPrefab));
            RpcCreateWarning(point, gravityExplosionRadius, gravityExplosionWarningTime);
        }
    }

    #endregion

    #region Totem

    public void InitializeTotemPoints(Transform[] points)
    {
        // A null array becomes empty, so AddTotem never has to check it.
        totemPoints = points ?? new Transform[0];
    }

    /// <summary>
    /// A totem raised for the king stands on the first totem point no other totem holds.
    /// </summary>
    public void AddTotem(Totem_Bullet totem)
    {
        if (!totem)
        {
            return;
        }

        // Destroyed totems are pruned first, so the points they held count as free.
        totems.RemoveAll(t => !t);

        foreach (Transform point in totemPoints)
        {
            // A point is taken when a registered totem stands within 0.1 units of it; if every
            // point is taken, the totem keeps its own position but is still registered.
            if (point && !totems.Exists(t => Vector2.Distance(t.transform.position, point.position) < 0.1f))
            {
                totem.transform.position = point.position;
                break;
            }
        }

        totems.Add(totem);
    }

    private void OnDieHandler(DamageInstance diedFrom)
    {
        if (actionCoroutine != null)
        {
            StopCoroutine(actionCoroutine);
            actionCoroutine = null;
        }

        // ClearGravityBall only acts on the server, which is where this handler is subscribed.
        ClearGravityBall();

        // The king's totems crumble with him.
        foreach (Totem_Bullet totem in totems)
        {
            if (totem)
            {
                // NetworkServer.Destroy also removes each totem on every client.
                NetworkServer.Destroy(totem.gameObject);
            }
        }

        totems.Clear();
    }

    #endregion

    private bool BeginAction(EBossUnitAction action)
    {
        // The single entry point for the tracked patterns: clients, a pattern already running, or
        // death all reject the new one.
        if (!isServer || currentAction != EBossUnitAction.Wait || IsDead)
        {
            return false;
        }

        NetworkcurrentAction = action;
        CanMove = false;
        return true;
    }

    private void EndAction()
    {
        // GravityBall is skipped here because GravityBallGunCoroutine returns it to Wait on its
        // own.
        if (currentAction != EBossUnitAction.Wait && currentAction != EBossUnitAction.GravityBall)
        {
            NetworkcurrentAction = EBossUnitAction.Wait;
            CanMove = true;
        }

        actionCoroutine = null;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        if (actionCoroutine != null)
        {
            StopCoroutine(actionCoroutine);
        }

        EndAction();
    }

    private void FireBullet(GameObject prefab, Vector3 start, float angle, float damageRatio)
    {
        if (!prefab || Bullet.Pool == null)
        {
            return;
        }

        // end lies one unit from start along the angle and only gives the bullet its direction.
        Vector3 end = start + BratavexUtility.GetVector3FromAngle(angle);
        Bullet.Pool.Spawn(prefab, start, false, EDamageFromType.DirectAttack, "BasicAttack",
            RequestStandardDamage() * damageRatio, 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            fireHeight, start, end);
    }

    private IEnumerator ImpactCoroutine(Vector2 point, float radius, float delay, float damageRatio, GameObject fxPrefab)
    {
        yield return new WaitForSeconds(delay);

        // Impacts still pending when the boss dies do no damage and show no effect.
        if (IsDead)
        {
            yield break;
        }

        // Only the prefab's name crosses the network; clients spawn the effect from the SpriteFx
        // pool by that name.
        RpcCreateImpactFx(point, fxPrefab ? fxPrefab.name : null);

        // Each target takes damage once per impact, however many of its hitboxes overlap the
        // circle.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(point, radius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && struck.Add(target))
            {
                // The knockback points away from the impact point.
                Vector2 dir = ((Vector2)target.transform.position - point).normalized;
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(point),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * damageRatio,
                    EDamageType.Projectile, EDamageFromType.DirectAttack, dir, 2, 2f);
                target.ApplyDamage(damage);
            }
        }
    }

    [ClientRpc]
    private void RpcCreateImpactFx(Vector2 point, string fxName)
    {
        if (!string.IsNullOrEmpty(fxName) && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(fxName, point, null);
        }
    }

    [ClientRpc]
    private void RpcCreateWarning(Vector2 center, float radius, float time)
    {
        // Warnings are skipped on clients where CombatManager reports this unit's warnings hidden;
        // with no CombatManager they always show.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Circle(center, center, AOEWarningFactory.HostileWarningColor, radius, time);
        }
    }
}
