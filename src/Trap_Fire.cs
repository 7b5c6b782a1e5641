/*
 * Runs a floor fire trap whose flames cover a rectangle laid out as a grid of particle effects. On
 * the server, Update polls the rectangle, and when a grounded, living unit stands in it, it sends
 * RpcActive. After a delay it sends RpcStartBurnCoroutine, and during the burn window that follows
 * it damages grounded units in the box at a fixed interval. The flags isActive, isBrunActive and
 * isAttackActive are set only inside those RPC bodies and the ActivateBurn coroutine, so the
 * server's progress through these phases depends on them. The animator's state machine reads
 * isActive and isAvailable to pick its IDLE, ACTIVE or DISABLE state.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Trap_Fire : NetworkBehaviour, ITrap
{
    [SyncVar]
    public bool isAvailable;

    public bool NetworkisAvailable
    {
        get => isAvailable;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAvailable, 1uL, null);
    }

    [Header("Spike")]
    public Animator2D_Basic animator;
    public ParticleSystem burnFxPrefab;
    public List<ParticleSystem> burnFxList = new List<ParticleSystem>();
    public Vector2Int burnFxCount = new Vector2Int(6, 6);
    public Vector2 burnOffset = new Vector2(0.0f, 0.1f);
    /// <summary>
    /// Measured in 1/16-unit pixels: 30/16 = 1.875 wide and 28/16 = 1.75 tall. With the default 6x6
    /// grid, each cell is 0.3125 by about 0.2917.
    /// </summary>
    public Vector2 burnSize = new Vector2(30 * (1 / 16.0f), 28 * (1 / 16.0f));
    public float trapActiveTime = 1;

    public float damage = 30;
    public int staggeringLevel = 2;
    public int externalForcePower = 2;

    public StudioEventEmitter activeSoundEvent;
    public StudioEventEmitter fireSoundLoopEvent;
    public EventReference attackSucceededSoundEvent;

    public Timer trapCheckTimer = new Timer(0.2f);
    public Timer attackCheckTimer = new Timer(0.5f);
    public Timer attackDelayTimer = new Timer(0.6f);

    /// <summary>
    /// Reusable result buffer for the box casts, so polling allocates nothing per check.
    /// </summary>
    TopdownRigidbody[] hits = new TopdownRigidbody[10];

    private bool isActive = false;
    /// <summary>
    /// True from the moment the flames start until they stop. While it is set, Update stops
    /// counting the activation delay.
    /// </summary>
    private bool isBrunActive = false;
    /// <summary>
    /// Opens 0.3 seconds after the flames start and closes when they stop. Damage is dealt only
    /// while it is true.
    /// </summary>
    private bool isAttackActive = false;

    public void SetAvailable(bool active)
    {
        NetworkisAvailable = active;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;

        // Draws the damage box exactly as Update casts it: centred on the position plus
        // burnOffset, with size burnSize.
        Gizmos.DrawWireCube(transform.position + (Vector3)burnOffset, new Vector3(burnSize.x, burnSize.y, 1));

        var xStep = burnSize.x / burnFxCount.x;
        var yStep = burnSize.y / burnFxCount.y;

        for (int i = 0; i < burnFxCount.x; i++)
        {
            for (int i2 = 0; i2 < burnFxCount.y; i2++)
            {
                // Marks the centre of each grid cell. The first cell sits half a step in from the
                // lower-left corner, so with the defaults x starts at -0.9375 + 0.15625 = -0.78125
                // from the box centre.
                Gizmos.DrawWireSphere(transform.position - (Vector3)burnSize * 0.5f + new Vector3(xStep, yStep) * 0.5f + (Vector3)burnOffset + new Vector3(xStep * i, yStep * i2), 0.1f);
            }
        }
    }
    void OnDisable()
    {
        // Stopping the coroutine mid-burn would otherwise leave the flames playing and the flags
        // stuck. Clearing everything here means a re-enabled trap starts from idle.
        StopAllCoroutines();
        foreach (var burnFx in burnFxList)
        {
            burnFx.Stop();
        }
        isAttackActive = false;
        isBrunActive = false;
        isActive = false;
    }

    void Start()
    {
        // IDLE goes to ACTIVE while isActive is true and back when it clears. IDLE goes to DISABLE
        // while isAvailable is false and returns when it is set again.
        var transitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "ACTIVE", new FSMTransitionCriteria(() => { return isActive; }), false),
            new FSMTransitionMetadata("ACTIVE", "IDLE", new FSMTransitionCriteria(() => { return !isActive; }), true),
            new FSMTransitionMetadata("IDLE", "DISABLE", new FSMTransitionCriteria(() => { return !isAvailable; }), false),
            new FSMTransitionMetadata("DISABLE", "IDLE", new FSMTransitionCriteria(() => { return isAvailable; }), false)
        };
        animator.SetTransition(transitions);

        var xStep = burnSize.x / burnFxCount.x;
        var yStep = burnSize.y / burnFxCount.y;

        for (int i = 0; i < burnFxCount.x; i++)
        {
            for (int i2 = 0; i2 < burnFxCount.y; i2++)
            {
                // Uses the same cell layout as OnDrawGizmos, so the spawned flames line up with
                // the gizmo spheres. Each one is parented to the trap.
                var pos = transform.position - (Vector3)burnSize * 0.5f + new Vector3(xStep, yStep) * 0.5f;
                var burnFX = Instantiate(burnFxPrefab, pos + new Vector3(xStep * i, yStep * i2) + (Vector3)burnOffset, Quaternion.identity, transform);
                burnFxList.Add(burnFX);
            }
        }
    }

    [ServerCallback]
    public void Update()
    {
        if (!NetworkServer.active) return;

        // An unavailable trap, or peace mode, freezes every phase, including a pending delay or an
        // open attack window.
        if (!isAvailable || CombatManager.Instance.PeaceMode) return;

        if (isActive)
        {
            if (!isBrunActive)
            {
                // The burn starts only after the delay timer elapses, which gives units time to
                // step off the trap.
                if (attackDelayTimer.Update(Time.deltaTime))
                {
                    RpcStartBurnCoroutine();
                }
            }
            else
            {
                if (isAttackActive)
                {
                    if (attackCheckTimer.Update(Time.deltaTime))
                    {
                        var hitsCount = TopdownSpatialHash.BoxCastNonAlloc(transform.position + (Vector3)burnOffset, new Vector2(burnSize.x, burnSize.y), hits);

                        for (int i = 0; i < hitsCount; i++)
                        {
                            var combat = hits[i].transform.GetComponent<CombatBehaviour>();
                            if (!combat) continue;

                            var directionVec = (hits[i].transform.position - transform.position).normalized;

                            if (combat is UnitAvatar)
                            {
                                var unit = combat as UnitAvatar;

                                // Airborne units are not burned, and dead ones are not pushed,
                                // while they are off the ground.
                                if (!hits[i].IsGrounded) continue;

                                if (!unit.IsDead)
                                {
                                    var damage = this.damage;

                                    if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("TRAPDAMAGE", out var value))
                                    {
                                        // Scales damage by a hard-mode percentage. For example, 30
                                        // damage with a value of 50 becomes 30 + 30 * 0.5 = 45.
                                        damage += damage * (value / 100.0f);
                                    }

                                    var damageInstance = DamageInstance.GetDamage(null, null, unit.transform.position, 0xffffffff, damage, EDamageType.Projectile, EDamageFromType.Trap, Vector2.zero);
                                    unit.ApplyDamage(damageInstance);
                                }
                                else
                                {
                                    // Corpses in the flames get a small outward push plus upward
                                    // gravity velocity on every check, which moves them off the
                                    // trap.
                                    unit.TopdownRigidbody.SetExternalForce((unit.transform.position - transform.position).normalized * 2, false);
                                    unit.TopdownRigidbody.SetGravityVelocity(5);
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            if (trapCheckTimer.Update(Time.deltaTime))
            {
                var hitsCount = TopdownSpatialHash.BoxCastNonAlloc(transform.position + (Vector3)burnOffset, new Vector2(burnSize.x, burnSize.y), hits);

                if (hitsCount > 0)
                {
                    for (int i = 0; i < hitsCount; i++)
                    {
                        // Only a grounded, living UnitAvatar triggers the trap. The first one
                        // found ends the scan.
                        if (!hits[i].IsGrounded) continue;

                        var unitAvatar = hits[i].gameObject.GetComponent<UnitAvatar>();
                        if (!unitAvatar) continue;

                        if (!unitAvatar.IsDead)
                        {
                            // Sets the delay timer's ratio back to 0, so each activation waits its
                            // full delay before burning.
                            attackDelayTimer.Ratio = 0;
                            RpcActive();
                            return;
                        }
                    }
                }
            }
        }
    }

    [ClientRpc]
    void RpcActive()
    {
        isActive = true;

        if (activeSoundEvent)
        {
            activeSoundEvent.Play();
        }
    }
    [ClientRpc]
    void RpcStartBurnCoroutine()
    {
        StartCoroutine(ActivateBurn());
    }

    IEnumerator ActivateBurn()
    {
        isBrunActive = true;
        foreach (var burnFx in burnFxList)
        {
            burnFx.Play();
        }

        // Flames appear 0.3 seconds before they can hurt anyone, which acts as a visual warning.
        yield return new WaitForSeconds(0.3f);
        isAttackActive = true;
        // Sets the check timer's ratio to 1 as the attack window opens.
        attackCheckTimer.Ratio = 1;
        yield return new WaitForSeconds(trapActiveTime);
        foreach (var burnFx in burnFxList)
        {
            burnFx.Stop();
        }
        isAttackActive = false;
        isBrunActive = false;
        // A 0.4-second cooldown after the flames die keeps isActive set. This holds the animator
        // in ACTIVE and stops the trap from re-triggering at once.
        yield return new WaitForSeconds(0.4f);
        isActive = false;
    }
}
