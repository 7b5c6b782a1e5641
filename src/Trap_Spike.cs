/*
 * Spike trap whose detection and damage run in the server's Update, while its phase flags and
 * animations are set through client calls. While idle, it box-casts every check interval, and a
 * grounded unit avatar starts activation. After the activation delay, ActivateSpike raises the
 * spikes in two alternating groups, opens an attack window that damages each grounded combatant at
 * most once, then retracts. The Update phases read flags that only the client-call bodies set, so
 * they advance where the server also runs those calls. OnDisable resets the flags, the triggers
 * and the hit list.
 */
using Febucci.UI.Core;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class Trap_Spike : NetworkBehaviour, ITrap
{
    /// <summary>
    /// Synced without a hook. It gates both the server's Update and the main animator's
    /// IDLE/DISABLE transitions.
    /// </summary>
    [SyncVar]
    public bool isAvailable = false;

    public bool NetworkisAvailable
    {
        get => isAvailable;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAvailable, 1uL, null);
    }

    public List<Animator2D_SpriteRenderer> spikeAnimators = new();
    /// <summary>
    /// One trigger per spike animator, built in Start in the same order. Even and odd indices fire
    /// at different times in ActivateSpike.
    /// </summary>
    List<Trigger> spikeTriggers = new();
    public Vector2 spikeOffset = new Vector2(0, 0.1f);
    public Vector2 spikeSize = new Vector2(1.875f, 1.75f);
    public float trapDelayTime = 1;
    public float damage = 30;
    public int staggeringLevel = 2;
    public int externalForcePower = 2; // Important Do not change it to a float

    /// <summary>
    /// Interval for the idle-phase presence check.
    /// </summary>
    public Timer trapCheckTimer = new Timer(0.2f);
    /// <summary>
    /// Interval between damage checks during the attack window.
    /// </summary>
    public Timer spikeAttackCheckTimer = new Timer(0.2f);
    /// <summary>
    /// Delay between activation and the start of the spike sequence.
    /// </summary>
    public Timer spikeActiveDelayTimer = new Timer(0.6f);

    [Header("Spike")]
    public Animator2D_Basic animator;
    public StudioEventEmitter activeSoundEvent;
    public EventReference attackSucceededSoundEvent;

    /// <summary>
    /// True from RpcActive until the end of ActivateSpike. It drives the main animator IDLE/ACTIVE
    /// transitions.
    /// </summary>
    private bool isActive = false;
    /// <summary>
    /// True while the spikes are raised. It moves the spike animators to READY, and clearing it
    /// sends them through INACTIVATE back to IDLE.
    /// </summary>
    private bool isSpikeActive = false;
    /// <summary>
    /// True only during the damage window, from 0.4 s into ActivateSpike until the spikes retract.
    /// </summary>
    private bool isSpikeAttack = false;

    /// <summary>
    /// Shared result buffer for both box casts. Entries past the returned count are not read.
    /// </summary>
    private TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];

    /// <summary>
    /// Combatants already damaged in the current activation. It prevents repeat hits and is cleared
    /// at retraction and on disable.
    /// </summary>
    private List<CombatBehaviour> sharedTarget = new();

    public void SetAvailable(bool active)
    {
        isAvailable = active;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(transform.position + (Vector3)spikeOffset, new Vector3(spikeSize.x, spikeSize.y, 1));
    }

    /// <summary>
    /// Stopping the coroutine midway would otherwise leave the flags and triggers set, so
    /// everything returns to the idle state here.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();

        isSpikeActive = false;
        isSpikeAttack = false;
        sharedTarget.Clear();


        for(int i = 0; i < spikeTriggers.Count; ++i)
        {
            spikeTriggers[i].SetValue(false);
        }
        isActive = false;
    }

    void Start()
    {
        // Main animator: ACTIVE while activated, and DISABLE while unavailable.
        List<FSMTransitionMetadata> transitionMetadatas = new()
        {
            new FSMTransitionMetadata("IDLE", "ACTIVE", new FSMTransitionCriteria(() =>
            {
                return isActive;
            })),
            new FSMTransitionMetadata("ACTIVE", "IDLE", new FSMTransitionCriteria(() =>
            {
                return !isActive;
            }), true),
            new FSMTransitionMetadata("IDLE", "DISABLE", new FSMTransitionCriteria(() =>
            {
                return !isAvailable;
            })),
            new FSMTransitionMetadata("DISABLE", "IDLE", new FSMTransitionCriteria(() =>
            {
                return isAvailable;
            }), true),
        };

        animator.SetTransition(transitionMetadatas);

        foreach(var spikeAnimator in spikeAnimators)
        {
            var trigger = new Trigger();
            spikeTriggers.Add(trigger);

            // Per spike: READY while isSpikeActive is true, ACTIVE once its own trigger fires,
            // then INACTIVATE and IDLE after the spikes retract.
            List<FSMTransitionMetadata> spikeAnimatorTransitionMetadatas = new()
            {
                new FSMTransitionMetadata("IDLE", "READY", new FSMTransitionCriteria(() =>
                {
                    return isSpikeActive;
                })),
                new FSMTransitionMetadata("READY", "IDLE", new FSMTransitionCriteria(() =>
                {
                    return isSpikeActive == false;
                })),

                new FSMTransitionMetadata("READY", "ACTIVE", new FSMTransitionCriteria(trigger.IsTriggered)),

                new FSMTransitionMetadata("ACTIVE", "INACTIVATE", new FSMTransitionCriteria(() =>
                {
                    return isSpikeActive == false;
                }), true),

                new FSMTransitionMetadata("INACTIVATE", "IDLE", new FSMTransitionCriteria(() =>
                {
                    return true;
                }), true),
            };

            spikeAnimator.SetTransition(spikeAnimatorTransitionMetadatas);
        }
    }

    [ServerCallback]
    public void Update()
    {
        // Returns early on anything that is not a running server.
        if (NetworkServer.active == false)
        {
            return;
        }

        // While unavailable or in peace mode, all timers and checks pause.
        if (isAvailable == false || CombatManager.Instance.PeaceMode)
        {
            return;
        }

        if (isActive == true)
        {
            if (isSpikeActive == false)
            {
                if(spikeActiveDelayTimer.Update(Time.deltaTime))
                {
                    // Fires once per activation: the coroutine sets isSpikeActive on the call's
                    // receiver, so this branch is skipped from then on.
                    RpcStartPikeCoroutine();
                }
            }
            else if (isSpikeAttack == true)
            {
                if (spikeAttackCheckTimer.Update(Time.deltaTime))
                {
                    // Damage check over the same box the idle check uses, run once per
                    // spikeAttackCheckTimer interval.
                    int count = TopdownSpatialHash.BoxCastNonAlloc(transform.position + (Vector3)spikeOffset, spikeSize, rigidbodies);
                    for (int i = 0; i < count; ++i)
                    {
                        if (rigidbodies[i] != null)
                        {
                            if (rigidbodies[i].TryGetComponent<CombatBehaviour>(out var combat))
                            {
                                // Only grounded combatants not yet hit in this activation take
                                // damage. The combatant is recorded before damage is applied.
                                if(combat != null && rigidbodies[i].IsGrounded == true && sharedTarget.Contains(combat) == false)
                                {
                                    sharedTarget.Add(combat);

                                    var calculatedDamage = damage;
                                    
                                    if(DungeonManager.Instance)
                                    {
                                        if(DungeonManager.Instance.hardModeEnvironment.TryGetValue("TRAPDAMAGE", out var trapDamageBonus))
                                        {
                                            // The bonus is a percentage of base damage. For
                                            // example, 30 with TRAPDAMAGE 20 gives 30 + 30 * 0.2 =
                                            // 36.
                                            calculatedDamage += calculatedDamage * ((trapDamageBonus) / 100.0f);
                                        }
                                    }

                                    var damageInstance = DamageInstance.GetDamage(null, null, rigidbodies[i].transform.position, uint.MaxValue, calculatedDamage, 
                                    EDamageType.Slice, EDamageFromType.Trap, Vector2.zero, staggeringLevel, externalForcePower);

                                    var damageApplyStatus = combat.ApplyDamage(damageInstance);
                                    if (damageApplyStatus == EApplyDamageResult.Success)
                                    {
                                        RpcCreateAttackSound(combat);
                                    }
                                }
                            }
                        }
                    }

                    return;
                }
            }
        }
        else 
        {
            // Idle phase: presence is checked only when trapCheckTimer fires.
            if (trapCheckTimer.Update(Time.deltaTime))
            {
                int count = TopdownSpatialHash.BoxCastNonAlloc(transform.position + (Vector3)spikeOffset, spikeSize, rigidbodies);

                if (count > 0)
                {
                    for (int i = 0; i < count; ++i)
                    {
                        // Only grounded rigidbodies with a UnitAvatar activate the trap. The first
                        // match ends the scan.
                        if (rigidbodies[i] != null && rigidbodies[i].IsGrounded == true)
                        {
                            if (rigidbodies[i].TryGetComponent<UnitAvatar>(out var unitAvatar))
                            {
                                RpcActive();
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    [ClientRpc]
    void RpcActive()
    {
        // Resets the activation delay timer's ratio to 0 so the countdown starts fresh for this
        // activation.
        isActive = true;
        spikeActiveDelayTimer.Ratio = 0.0f;

        if(activeSoundEvent)
            activeSoundEvent.Play();
    }

    [ClientRpc]
    void RpcStartPikeCoroutine()
    {
        StartCoroutine(ActivateSpike());
    }

    /// <summary>
    /// Timeline with default values: spikes ready at 0, attack window and even spikes at 0.4 s, odd
    /// spikes at 0.6 s, retraction at 1.6 s, and idle again at 2.0 s.
    /// </summary>
    IEnumerator ActivateSpike()
    {
        isSpikeActive = true;
        yield return new WaitForSeconds(0.4f);
        isSpikeAttack = true;

        // Sets the attack check timer's ratio to 1 as the damage window opens.
        spikeAttackCheckTimer.Ratio = 1.0f;

        for (int i = 0; i < spikeTriggers.Count; i += 2)
        {
            spikeTriggers[i].SetValue(true);
        }
        yield return new WaitForSeconds(0.2f);

        for (int i = 1; i < spikeTriggers.Count; i += 2)
        {
            spikeTriggers[i].SetValue(true);
        }

        yield return new WaitForSeconds(trapDelayTime);
        isSpikeActive = false;
        isSpikeAttack = false;

        // Clearing the hit list here lets the same combatants be damaged again in the next
        // activation.
        sharedTarget.Clear();
        yield return new WaitForSeconds(0.4f);
        isActive = false;
    }

    [ClientRpc]
    void RpcCreateAttackSound(CombatBehaviour combatBehaviour)
    {
        if (attackSucceededSoundEvent.IsNull == false)
        {
            // The material and position are read from the client's own copy of the combatant.
            var material = (int)combatBehaviour.BodyMaterial;

            EventInstance eventInstance = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            eventInstance.setParameterByName("Material", material);
            eventInstance.set3DAttributes(combatBehaviour.transform.position.To3DAttributes());
            eventInstance.start();
            eventInstance.release();
        }
    }
}
