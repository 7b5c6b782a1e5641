/*
 * Deals box-shaped area damage on a server timer. On the server, Update adds up elapsed time,
 * calls Explode once when explodeDelay is reached, and destroys the networked object once both
 * lifeTime and explodeDelay have passed. Explode overlaps a box of the synced size at the object's
 * z rotation and damages each new target once. It skips the owner and anything already in this
 * blast's list or the shared list. Clients only spawn the visual effect in OnStartClient, sized
 * and turned from size and the transform, so both must be set before the object spawns.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A rectangular blast the server places: after explodeDelay it damages every target of
/// attackFaction inside the box (size, turned by SetAngle) once, clients show the blast effect,
/// and the object removes itself after lifeTime.
/// </summary>
public class WideAreaExplosion : NetworkBehaviour
{
    [Header("Damage")]
    public string damageId = "";
    public EDamageElementalType damageElementalType = EDamageElementalType.Physical;
    public long attackFaction;
    public float damage;
    public int staggeringLevel = 25;
    public float externalForcePower = 2f;
    // Tags the damage instances (DamageInstance.flag).
    public string swingId = "";

    [Header("Timing")]
    public float explodeDelay = 0f;
    public float lifeTime = 1f;

    [Header("Fx")]
    public GameObject explodeFxPrefab;

    [SyncVar]
    public UnitAvatar owner;

    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 1uL, null);
    }

    [SyncVar]
    public Vector2 size = Vector2.one;

    public Vector2 Networksize
    {
        get => size;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref size, 2uL, null);
    }

    [SyncVar]
    public bool onTransparentOnMultiplayer;

    public bool NetworkonTransparentOnMultiplayer
    {
        get => onTransparentOnMultiplayer;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref onTransparentOnMultiplayer, 4uL, null);
    }

    /// <summary>
    /// The caller supplies this list and several blasts can share it; Explode adds to it but never
    /// clears it.
    /// </summary>
    private List<CombatBehaviour> sharedTarget;
    /// <summary>
    /// Targets this blast already hit. Explode runs once, so the list only stops several hitboxes
    /// of one target from each taking damage in that pass.
    /// </summary>
    private readonly List<CombatBehaviour> attacked = new List<CombatBehaviour>();
    private float elapsed;
    private bool exploded;

    /// <summary>
    /// Static, so every explosion reuses one 32-slot buffer for the overlap results.
    /// </summary>
    private static Collider2D[] cachedHits = new Collider2D[32];

    /// <summary>
    /// Turns the box; the angle is in degrees.
    /// </summary>
    public void SetAngle(float angle)
    {
        // Only z is set, so any x or y rotation is cleared; Explode and the client effect both
        // read this same z angle.
        transform.eulerAngles = new Vector3(0f, 0f, angle);
    }

    /// <summary>
    /// Targets in the list are skipped and the ones hit are added, so several blasts sharing it hit
    /// each target once.
    /// </summary>
    public void SetSharedTarget(List<CombatBehaviour> sharedTarget)
    {
        this.sharedTarget = sharedTarget;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        if (explodeFxPrefab && SpriteFx.Pool != null)
        {
            var fx = SpriteFx.Pool.Spawn(explodeFxPrefab, transform.position);
            if (fx)
            {
                fx.SetRotation(transform.eulerAngles);
                fx.SetScale(new Vector3(size.x, size.y, 1f));
                // Applies only when transparency was requested and the owner, camera and observer
                // all exist. The second argument is 1 when the local observer is the owner and 0
                // otherwise.
                if (onTransparentOnMultiplayer && owner && GameCamera.Instance && GameCamera.Instance.Observer)
                {
                    fx.SetTransparentOnMultiplayer(true, GameCamera.Instance.Observer.netId == owner.netId ? 1 : 0);
                }
            }
        }
    }

    private void Update()
    {
        if (!isServer)
        {
            return;
        }

        elapsed += Time.deltaTime;

        // The exploded flag makes the blast happen once, even though elapsed stays past the delay
        // on every later frame.
        if (!exploded && elapsed >= explodeDelay)
        {
            exploded = true;
            Explode();
        }

        // Also requiring the delay keeps a lifeTime shorter than explodeDelay from removing an
        // unexploded object. For example, with delay 2 and life 1, the object explodes and is
        // destroyed in the same frame at 2 s.
        if (elapsed >= lifeTime && elapsed >= explodeDelay)
        {
            NetworkServer.Destroy(gameObject);
        }
    }

    private void Explode()
    {
        // The box angle is the transform's z rotation, as set by SetAngle.
        int count = BratavexPhysics2D.OverlapBox(transform.position, size, transform.eulerAngles.z, cachedHits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < count; i++)
        {
            if (!cachedHits[i])
            {
                continue;
            }
            var hitbox = cachedHits[i].GetComponent<Hitbox>();
            var target = hitbox ? hitbox.GetCombatBehaviour(0) : null;
            if (!target || attacked.Contains(target))
            {
                continue;
            }
            if (sharedTarget != null && sharedTarget.Contains(target))
            {
                continue;
            }
            // The owner is tested after the lists and skipped before either Add, so it never
            // enters them.
            if (target == owner)
            {
                continue;
            }

            attacked.Add(target);
            sharedTarget?.Add(target);

            // The direction runs from the blast center to the target and is passed without
            // normalizing.
            Vector2 direction = target.transform.position - transform.position;
            var damageInstance = DamageInstance.GetDamage(owner, damageId, target.transform.position, attackFaction, damage,
                EDamageType.Slice, EDamageFromType.DirectAttack, direction, staggeringLevel, externalForcePower);
            damageInstance.elementalType = damageElementalType;
            damageInstance.flag = swingId;
            damageInstance.damageObject = gameObject;

            target.ApplyDamage(damageInstance);
        }
    }
}
