/*
 * Runs an artillery unit whose shells fly on every peer while damage is resolved only on the
 * server. Attack sets the synced state and roots the gun. After setupTime, a coroutine sends one
 * RPC with the target point and a random seed, and each peer then plays the sound, shows the
 * warning circle and spawns its own local shell. Shells report back through Explode, FireBullet
 * and RemoveProjectile. The gun keeps a list of its live shells so they can be destroyed with it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// Artillery enemy: sets up, lobs a shell (HowitzerProjectile) at its target, and the shell
/// explodes there and scatters mini shells around it.
/// </summary>
public class Unit_Howitzer : UnitAvatar
{
    public enum EState
    {
        Idle,
        Attack,
    }

    [Header("Howitzer")]
    public HowitzerProjectile projectilePrefab;
    public HowitzerProjectile miniProjectilePrefab;
    public Transform firePoint;
    public float fireStartHeight = 0.75f;
    public float setupTime = 0.6f;
    public float recoverTime = 0.5f;
    public float shellMoveTime = 1.2f;

    [Header("Explosion")]
    public float explosionRadius = 1.25f;
    public float miniExplosionRadius = 0.75f;
    public float miniDamageRatio = 0.5f;
    public float warningTime = 1f;
    public GameObject explosionFxPrefab;
    public GameObject miniExplosionFxPrefab;
    public EventReference fireSound;

    [SyncVar]
    public EState state = EState.Idle;

    /// <summary>
    /// Writes go through Mirror's SyncVar setter so clients see the state change and their FSM
    /// enters or leaves ATTACK.
    /// </summary>
    public EState Networkstate
    {
        get => state;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref state, 70368744177664uL, null);
    }

    /// <summary>
    /// Holds every shell this gun spawned on this peer. SpawnProjectile adds to it,
    /// RemoveProjectile takes shells out, and OnDestroy empties it.
    /// </summary>
    private readonly List<HowitzerProjectile> projectiles = new List<HowitzerProjectile>();
    private Coroutine attackCoroutine;
    /// <summary>
    /// One buffer is shared by all howitzers. Explode fills and reads it within a single call, and
    /// only the first count entries are used.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[16];

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> buffer = base.SetAnimationTransition();
        buffer.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
        buffer.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => state == EState.Attack), false));
        buffer.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => state == EState.Attack), false));
        buffer.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => state == EState.Idle), false));
        return buffer;
    }

    /// <summary>
    /// Server only. The shell is aimed where the target stands when it is fired.
    /// </summary>
    public void Attack(UnitAvatar target)
    {
        if (!isServer || state == EState.Attack || IsDead || !target)
        {
            return;
        }

        Networkstate = EState.Attack;
        CanMove = false;
        attackPhase = EMonsterAttackPhase.Ready;
        attackCoroutine = StartCoroutine(AttackCoroutine(target));
    }

    private IEnumerator AttackCoroutine(UnitAvatar target)
    {
        yield return new WaitForSeconds(setupTime);

        attackPhase = EMonsterAttackPhase.Fire;
        // The target is checked again after setupTime, because it may have been destroyed during
        // setup. In that case the shell goes to the looking position.
        Vector3 targetPosition = target ? target.transform.position : (Vector3)CurrentLookingPosition;
        // The seed is drawn once on the server and travels in the RPC, so every peer feeds the
        // same value to its shell.
        RpcFireShell(targetPosition, Random.Range(0, int.MaxValue));

        yield return new WaitForSeconds(recoverTime);

        EndAttack();
    }

    /// <summary>
    /// Each peer flies its own shell; only the server's copy deals damage in Explode. The seed
    /// makes the mini shells scatter the same way everywhere.
    /// </summary>
    [ClientRpc]
    private void RpcFireShell(Vector3 targetPosition, int seed)
    {
        if (!fireSound.IsNull)
        {
            RuntimeManager.PlayOneShot(fireSound, transform.position);
        }

        if (isClient && warningTime > 0f)
        {
            // The warning lasts no longer than the flight. With the defaults, Min(1, 1.2) gives 1
            // second.
            AOEWarningFactory.CreateAoe_Circle(targetPosition, targetPosition, AOEWarningFactory.HostileWarningColor, explosionRadius, Mathf.Min(warningTime, shellMoveTime));
        }

        // The shell is created locally with Instantiate, not NetworkServer.Spawn, so each peer
        // owns a separate copy that no one else tracks.
        HowitzerProjectile shell = SpawnProjectile(projectilePrefab, firePoint ? firePoint.position : transform.position);
        if (shell)
        {
            shell.SetRandomSeed(seed);
            shell.Initialize(this, targetPosition, shellMoveTime, fireStartHeight, true, false);
        }
    }

    /// <summary>
    /// A shell landed: damage on the server, the blast on every peer.
    /// </summary>
    public void Explode(Vector3 position, bool isMiniBullet)
    {
        // The blast effect runs on every peer before the server check, so clients show it even
        // though they deal no damage.
        GameObject fx = isMiniBullet ? miniExplosionFxPrefab : explosionFxPrefab;
        if (fx && SpriteFx.Pool != null)
        {
            SpriteFx.Pool.Spawn(fx, position, null);
        }

        if (!isServer)
        {
            return;
        }

        float radius = isMiniBullet ? miniExplosionRadius : explosionRadius;
        // Example: a mini shell with miniDamageRatio 0.5 deals half the standard damage in a 0.75
        // radius, while the main shell deals full damage in a 1.25 radius.
        float damageValue = RequestStandardDamage() * (isMiniBullet ? miniDamageRatio : 1f);

        // A unit with several hitboxes in range is damaged only once, because Add returns false
        // for repeats.
        HashSet<CombatBehaviour> struck = new HashSet<CombatBehaviour>();
        int count = BratavexPhysics2D.OverlapCircle(position, radius, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = hits[i].GetComponent<Hitbox>();
            CombatBehaviour target = hitbox != null ? hitbox.GetCombatBehaviour() : null;
            if (target && target != this && struck.Add(target))
            {
                // The push direction points from the blast centre outward to each target.
                Vector2 dir = ((Vector2)target.transform.position - (Vector2)position).normalized;
                DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", hits[i].ClosestPoint(position),
                    GetHostileFactionLayers(EDamageFromType.DirectAttack), damageValue,
                    EDamageType.Projectile, EDamageFromType.DirectAttack, dir, 2, 2f);
                target.ApplyDamage(damage);
            }
        }
    }

    /// <summary>
    /// A mini shell from a burst, flying from one point to another.
    /// </summary>
    public void FireBullet(Vector3 from, Vector3 to, float moveTime)
    {
        // With no mini prefab set, the main shell prefab is reused for the scatter.
        HowitzerProjectile shell = SpawnProjectile(miniProjectilePrefab ? miniProjectilePrefab : projectilePrefab, from);
        if (shell)
        {
            shell.Initialize(this, to, moveTime, 0f, false, true);
        }
    }

    /// <summary>
    /// Removing a shell that is not in the list changes nothing, so repeat calls are harmless.
    /// </summary>
    public void RemoveProjectile(HowitzerProjectile projectile)
    {
        projectiles.Remove(projectile);
    }

    private HowitzerProjectile SpawnProjectile(HowitzerProjectile prefab, Vector3 position)
    {
        if (!prefab)
        {
            return null;
        }

        // Every shell goes through this method, so the list stays complete for OnDestroy.
        HowitzerProjectile shell = Instantiate(prefab, position, Quaternion.identity);
        projectiles.Add(shell);
        return shell;
    }

    private void EndAttack()
    {
        // Only a running attack frees the gun. A cancel while idle leaves CanMove as it was.
        if (state == EState.Attack)
        {
            Networkstate = EState.Idle;
            CanMove = true;
        }

        attackCoroutine = null;
        attackPhase = EMonsterAttackPhase.None;
    }

    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        // The coroutine ends in EndAttack on its own, so this only interrupts one that is still in
        // setup or recovery.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
        }

        EndAttack();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Shells still in the air go with the gun.
        foreach (HowitzerProjectile shell in projectiles)
        {
            if (shell)
            {
                Destroy(shell.gameObject);
            }
        }

        // Clearing also drops entries whose shells were already gone and tested false above.
        projectiles.Clear();
    }
}
