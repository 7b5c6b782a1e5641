/*
 * Drives a networked crossbow weapon. The server side of Update and LateUpdate runs ammo, reload,
 * firing and special-attack logic, while clients play the sounds, effects and animations that the
 * server starts through ClientRpc calls and SyncVar hooks. Input methods such as AttackButtonDown,
 * SubAttackButtonDown and ReloadButtonDown set flags or state, and Update turns held fire into
 * shots paced by timers that scale with the owner's custom stats. Magazine state lives in SyncVars
 * whose hooks feed the reload bar. Move-speed penalties are guarded by paired flags, so each
 * subtraction from the owner's multiplier is undone once, and specialAttackType picks one of five
 * special attacks per instance.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class WeaponSimple_Crossbow : WeaponSimple
{
    /// <summary>
    /// Selects the branch SubAttackButtonDown runs. Start adds the minigun animation states for the
    /// Minigun type, and the client branch of Update picks ice-loop or minigun timing from it.
    /// </summary>
    public enum ESpecialAttackType
    {
        FireBullet,
        FastReload,
        IceBuff,
        AmmoCompression,
        Minigun
    }

    /// <summary>
    /// With Dual, each shot spawns the first two entries of basicAttackFx together with random
    /// jitter. With Single, shots cycle through the array one entry at a time.
    /// </summary>
    public enum EWeaponWieldType
    {
        Single,
        Dual
    }

    public EWeaponWieldType weaponWieldType;

    [Header("UI")]
    public UI_ReloadBar reloadBarPrefab;
    /// <summary>
    /// Created in Awake as a child of this weapon and destroyed in OnDestroy. The SyncVar hooks and
    /// the client branch of Update push ammo counts and reload progress into it.
    /// </summary>
    private UI_ReloadBar reloadBar;

    [Header("Fire Fx")]
    public GameObject[] basicAttackFx = new GameObject[0];
    /// <summary>
    /// Round-robin index into basicAttackFx for single-wield shots, wrapped back to 0 after the
    /// last entry.
    /// </summary>
    private int currentBasicAttackFxIdx;

    /// <summary>
    /// Base shots per magazine. Update adds the owner's CROSSBOWAMMO stat to it, so a base of 6
    /// with a stat of 2 gives a capacity of 8.
    /// </summary>
    [Header("Magazine Capacity")]
    public int defaultMagazineCapacity = 6;
    /// <summary>
    /// Effective capacity, which the server keeps equal to defaultMagazineCapacity plus
    /// CROSSBOWAMMO every frame. Its hook resizes the reload bar on clients.
    /// </summary>
    [SyncVar(hook = nameof(HookMagazineCapacity))]
    public int currentMagazineCapacity = 6;

    /// <summary>
    /// Mirror setter property: assigning through it marks dirty bit 8, so the value is synchronised
    /// and HookMagazineCapacity runs. The other Network* properties follow the same pattern, each
    /// with its own power-of-two bit and optional hook.
    /// </summary>
    public int NetworkcurrentMagazineCapacity
    {
        get => currentMagazineCapacity;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentMagazineCapacity, 8uL, HookMagazineCapacity);
    }

    /// <summary>
    /// Base number of magazines, counting the loaded one. The full count is this value plus the
    /// CROSSBOWADDITIONALMAGAZINE stat.
    /// </summary>
    [Header("Magazine Count")]
    public int defaultMagazineCount = 1;
    /// <summary>
    /// Magazines left, including the loaded one. When the loaded magazine empties, a count above 1
    /// is decremented and the magazine refilled, while a count of 1 or less starts a reload.
    /// </summary>
    [SyncVar(hook = nameof(HookMagazineCount))]
    public int remainingMagazineCount = 1;

    public int NetworkremainingMagazineCount
    {
        get => remainingMagazineCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref remainingMagazineCount, 16uL, HookMagazineCount);
    }

    /// <summary>
    /// Shots left in the loaded magazine. AddAmmo can push it past currentMagazineCapacity, and
    /// Update clamps it back only when the capacity itself changes.
    /// </summary>
    [SyncVar(hook = nameof(HookAmmoInCurrentMagazine))]
    public int ammoInCurrentMagazine = 6;

    public int NetworkammoInCurrentMagazine
    {
        get => ammoInCurrentMagazine;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref ammoInCurrentMagazine, 32uL, HookAmmoInCurrentMagazine);
    }

    /// <summary>
    /// Seconds of progress a reload needs at speed 1. reloadTimer advances by deltaTime times the
    /// reload speed until it reaches this value.
    /// </summary>
    public float reloadTime = 2f;
    [Header("Reload")]
    public GameObject reloadFx;
    /// <summary>
    /// Reload progress, synchronised without a hook. The client branch of Update reads it every
    /// frame to set the reload bar ratio.
    /// </summary>
    [SyncVar]
    public float reloadTimer;

    public float NetworkreloadTimer
    {
        get => reloadTimer;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref reloadTimer, 64uL, null);
    }

    /// <summary>
    /// True from ReloadOnServer until the reload completes. While set, Update fires no basic shots
    /// and removes the firing slow, and the animator can sit in EMPTY.
    /// </summary>
    [SyncVar(hook = nameof(HookReloading))]
    public bool isReloading;

    public bool NetworkisReloading
    {
        get => isReloading;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isReloading, 128uL, HookReloading);
    }

    public FMODUnity.EventReference reloadSound;
    public FMODUnity.EventReference reloadCompleteSound;

    /// <summary>
    /// Armed by the CrossbowAttack client message and read by the FIRE and TRANSFORMED_FIRE
    /// transitions built in Start.
    /// </summary>
    [Header("Animation")]
    public Trigger attackAnimationTrigger = new Trigger();
    public Animator2D_Basic crossbowAnimator;
    public bool hasReloadingAnimation;
    public bool hasIceBuffTransformAnimation;
    /// <summary>
    /// Drives the TRANSFORMED_* animation states. The server sets it when the ice buff is cast, and
    /// clients refresh it from the ICECROSSBOWBUFF stat.
    /// </summary>
    private bool isIceBuffTransformed;

    [Header("Special Attack")]
    public ESpecialAttackType specialAttackType;
    /// <summary>
    /// Base MP price before the reduction stat. SpecialAttackCost returns the effective price.
    /// </summary>
    public int specialAttackCost = 10;

    /// <summary>
    /// When enabled, each special-attack projectile gains 10 percent damage per stack in
    /// continueBonusCount. Stacks climb to at most 5 and drop by one each time
    /// continueBonusResetTimer elapses on the server.
    /// </summary>
    public bool continueBonus;
    public Timer continueBonusResetTimer = new Timer(1f);
    public int continueBonusCount;
    /// <summary>
    /// Fractional MP owed by minigun shots. Only whole units are charged, and the remainder carries
    /// over to the next shot.
    /// </summary>
    private float accumulatedSpecialAttackCost;

    /// <summary>
    /// Marks a reload started by the FastReload special, so Update uses fastReloadSpeed. It is
    /// cleared when a reload completes or a dash reload fires.
    /// </summary>
    private bool isFastReloading;
    [Header("Special Attack : Fast Reload")]
    public float fastReloadSpeed = 5f;
    public FMODUnity.EventReference fastReloadSound;
    public GameObject fastReloadFx;

    [Header("Special Attack : Ice Buff")]
    public NewWeaponFireData iceArrow;
    public CharacterBuff iceBuffPrefab;
    public FMODUnity.EventReference iceBuffSound;
    /// <summary>
    /// When true, shots fired while ICECROSSBOWBUFF is active do not use up ammo.
    /// </summary>
    public bool infiniteAmmoDuringBuff;
    public CharacterDebuff frostbiteDebuffPrefab;
    public GameObject iceBuffFxPrefab;
    public GameObject iceLoopFxObject;
    /// <summary>
    /// Interval at which clients re-read the ice buff stat to toggle iceLoopFxObject and the
    /// transformed animation.
    /// </summary>
    public Timer iceLoopFxTimer = new Timer(0.25f);
    public SimpleAnimator2D iceSniperTransformFxAnimator;
    /// <summary>
    /// Cast cooldown for the ice buff. Update refills it on the server while Check() is false, and
    /// each cast resets its ratio to 0.
    /// </summary>
    public Timer iceBuffCoolDownTimer = new Timer(2f, false, false);

    [Header("Special Attack : Ammo Compression")]
    public Animator2D_Basic ammoCompressionFxAnimator;
    public GameObject ammoCompressionShootFx;
    /// <summary>
    /// Swings that GetBasicAttack returns for the COMPRESSEDAMMO parameter, indexed by the same
    /// swing index as normal shots.
    /// </summary>
    public NewWeaponFireData[] compressedAmmoAttacks = new NewWeaponFireData[0];
    /// <summary>
    /// Set when the loaded magazine has been compressed into one shot. The next basic attack
    /// created spends it, and a reload also clears it.
    /// </summary>
    [SyncVar]
    public bool hasCompressedAmmo;

    public bool NetworkhasCompressedAmmo
    {
        get => hasCompressedAmmo;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref hasCompressedAmmo, 256uL, null);
    }

    /// <summary>
    /// Number of shots folded into the compressed shot, which is the loaded ammo minus one at
    /// compression time. It scales the extra damage percent.
    /// </summary>
    private int compressedAmmoCount;

    /// <summary>
    /// True while the minigun special runs. It is set by LateUpdate and cleared on button release,
    /// on cancel, or when MP runs short.
    /// </summary>
    [Header("Special Attack : Minigun")]
    [SyncVar]
    public bool isMinigunFiring;

    public bool NetworkisMinigunFiring
    {
        get => isMinigunFiring;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isMinigunFiring, 512uL, null);
    }

    /// <summary>
    /// True during spin-up after the minigun starts. It is cleared once warmupTimer elapses, and
    /// only after that are shots fired and the firing sound played.
    /// </summary>
    [SyncVar]
    public bool isMinigunWarmup;

    public bool NetworkisMinigunWarmup
    {
        get => isMinigunWarmup;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isMinigunWarmup, 1024uL, null);
    }

    /// <summary>
    /// Shot interval for minigun fire. Unlike fireIntervalTimer it advances at plain deltaTime, so
    /// attack-speed stats do not change it.
    /// </summary>
    public Timer minigunFireIntervalTimer = new Timer(0.08f);
    public Timer warmupTimer = new Timer(1f, false, false);
    public StudioEventEmitter minigunFiringSound;
    private bool isMinigunFiringSoundPlaying;
    /// <summary>
    /// Client-side seconds of sustained minigun fire. At 0.5 the animator moves from LOOP to LOOP2.
    /// </summary>
    private float minigunFireTimer;
    private bool isMinigunSpeedDecreased;
    public float minigunDecreaseSpeed = 0.6f;

    /// <summary>
    /// True while basic fire is held. Update fires a shot each time fireIntervalTimer elapses while
    /// the owner has no active swing.
    /// </summary>
    [SyncVar]
    public bool isFiring;

    public bool NetworkisFiring
    {
        get => isFiring;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isFiring, 2048uL, null);
    }

    [Header("Decrease speed while firing")]
    public float decreaseSpeed = 0.6f;
    public Timer fireIntervalTimer = new Timer(0.08f);
    /// <summary>
    /// Guards the decreaseSpeed slow, so it is subtracted once when firing starts and added back
    /// once when firing stops or is cancelled.
    /// </summary>
    private bool isSpeedDecreased;

    /// <summary>
    /// Fire-rate bonus for the CROSSBOWMG stat. It grows by 0.665 per second of continuous fire up
    /// to 0.6, reached after about 0.9 seconds, and resets to 0 as soon as firing stops.
    /// </summary>
    [Header("Crossbow MG")]
    private float crossbowMGBonus;

    /// <summary>
    /// Held-button flags that let LateUpdate start basic fire or the minigun once the current swing
    /// ends, without a new press.
    /// </summary>
    [Header("Hold To Attack")]
    private bool isAttackButtonDown;
    private bool isSubAttackButtonDown;

    /// <summary>
    /// Seconds spent idle outside battle with missing ammo or magazines. At 1.5 a reload starts,
    /// and every shot resets it to 0.
    /// </summary>
    [Header("Auto Reload")]
    private float autoReloatTimer;

    [Header("Lightning Arrow")]
    public NewWeaponFireData lightningArrow;
    public CharacterDebuff electricDebuffPrefab;

    /// <summary>
    /// Shared throttle for ammo refunds on critical hits. It counts down in Update on every
    /// instance.
    /// </summary>
    [Header("Add Ammo When Critical")]
    private float addAmmoWhenCritiaclTimer;

    [Header("Mini Drone")]
    public bool useMiniDrone;
    public NewWeaponFireData enhancedMiniDroneAttack;
    /// <summary>
    /// Extra damage percent per point of MaxMp above 50, applied to mini drone special projectiles.
    /// </summary>
    public float miniDroneAddDamagePercentPerMP = 2f;

    /// <summary>
    /// Controller whose unitAvatar currently has OnBeginDashServerside subscribed, so the handler
    /// can be detached on re-initialisation or when the server stops.
    /// </summary>
    private WeaponControllerSimple prevController;

    /// <summary>
    /// Scales the base weight by the fire interval relative to 0.33 seconds. At 0.33 the weight is
    /// unchanged, and at the default 0.08 it is about 0.24 of the base.
    /// </summary>
    public override float AttackWeightPerSwing
    {
        get
        {
            return base.AttackWeightPerSwing * (fireIntervalTimer.time / 0.33f);
        }
    }

    /// <summary>
    /// Effective MP price: specialAttackCost, or 3 with the mini drone, reduced by
    /// SPECIALATTACKCOSTREDUCTION percent and clamped at 0. For example, 10 with a stat of 25 gives
    /// 7.5, and a stat of 150 gives 0. SubAttackButtonDown truncates it when charging, so 7.5 costs
    /// 7.
    /// </summary>
    public float SpecialAttackCost
    {
        get
        {
            int cost = specialAttackCost;
            if (useMiniDrone)
            {
                cost = 3;
            }
            float reducedCost = cost - cost * Networkowner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100f;
            if (reducedCost < 0f)
            {
                reducedCost = 0f;
            }
            return reducedCost;
        }
    }

    /// <summary>
    /// Allows casting only when neither basic fire nor the minigun is active.
    /// </summary>
    public override bool CanCast
    {
        get
        {
            if (!isFiring && !isMinigunFiring)
            {
                return true;
            }
            return false;
        }
    }

    public override Vector3 FirePosition_SpecialAttack(int idx)
    {
        return FirePosition(idx);
    }

    /// <summary>
    /// Dash attacks originate at the owner's position rather than at a weapon fire point.
    /// </summary>
    public override Vector3 FirePosition_DashAttack(int idx)
    {
        return Networkowner.transform.position;
    }

    /// <summary>
    /// Update passes the COMPRESSEDAMMO parameter while hasCompressedAmmo is set, which redirects
    /// the swing to compressedAmmoAttacks. Any other parameter uses the base lookup.
    /// </summary>
    public override NewWeaponFireData GetBasicAttack(int idx, string parameter)
    {
        if (parameter == "COMPRESSEDAMMO")
        {
            return compressedAmmoAttacks[idx];
        }
        return base.GetBasicAttack(idx, parameter);
    }

    /// <summary>
    /// With the mini drone, swaps in enhancedMiniDroneAttack once MaxMp exceeds the PLAYERDEFAULTMP
    /// constant by more than 100. Otherwise, or when the owner or avatar is missing, the base
    /// special attack is used.
    /// </summary>
    public override NewWeaponFireData GetSpecialAttack(int idx)
    {
        if (useMiniDrone && (bool)Networkowner && (bool)Networkowner.unitAvatar)
        {
            int constValue = KeywordDatabase.GetConstValue("PLAYERDEFAULTMP", true);
            int maxMp = Networkowner.unitAvatar.MaxMp;
            if (Mathf.Max(0, maxMp - constValue) > 100)
            {
                return enhancedMiniDroneAttack;
            }
        }
        return base.GetSpecialAttack(idx);
    }

    /// <summary>
    /// Creates the reload bar as a child of this weapon, unless one already exists or no prefab is
    /// set.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (!reloadBar && (bool)reloadBarPrefab)
        {
            reloadBar = UnityEngine.Object.Instantiate(reloadBarPrefab, base.transform);
        }
    }

    /// <summary>
    /// Builds the transition tables for the crossbow animator and the compression effect animator.
    /// Every setup has IDLE to FIRE on the attack trigger, FIRE restarting on a new trigger, and
    /// FIRE returning to IDLE when its clip ends. Optional groups add the EMPTY and RELOAD pair,
    /// the ice-buff TRANSFORMED_* states and the minigun chain, each driven by this weapon's synced
    /// or client-side flags.
    /// </summary>
    private void Start()
    {
        if ((bool)crossbowAnimator)
        {
            List<FSMTransitionMetadata> crossbowTransitions = new List<FSMTransitionMetadata>
            {
                new FSMTransitionMetadata("IDLE", "FIRE", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)),
                new FSMTransitionMetadata("FIRE", "FIRE", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)),
                new FSMTransitionMetadata("FIRE", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true)
            };
            if (hasReloadingAnimation)
            {
                // EMPTY is held for the whole reload. RELOAD plays only after isReloading turns
                // false, then returns to IDLE when its clip ends.
                crossbowTransitions.Add(new FSMTransitionMetadata("IDLE", "EMPTY", new FSMTransitionCriteria(() => isReloading)));
                crossbowTransitions.Add(new FSMTransitionMetadata("EMPTY", "RELOAD", new FSMTransitionCriteria(() => !isReloading)));
                crossbowTransitions.Add(new FSMTransitionMetadata("RELOAD", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true));
            }
            if (hasIceBuffTransformAnimation)
            {
                crossbowTransitions.Add(new FSMTransitionMetadata("IDLE", "TRANSFORMED_IDLE", new FSMTransitionCriteria(() => isIceBuffTransformed)));
                crossbowTransitions.Add(new FSMTransitionMetadata("TRANSFORMED_IDLE", "IDLE", new FSMTransitionCriteria(() => !isIceBuffTransformed)));
                crossbowTransitions.Add(new FSMTransitionMetadata("TRANSFORMED_IDLE", "TRANSFORMED_FIRE", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));
                crossbowTransitions.Add(new FSMTransitionMetadata("TRANSFORMED_FIRE", "TRANSFORMED_FIRE", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered)));
                crossbowTransitions.Add(new FSMTransitionMetadata("TRANSFORMED_FIRE", "TRANSFORMED_IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true));
            }
            if (specialAttackType == ESpecialAttackType.Minigun)
            {
                // WARMUP plays once into WARMUP2, which waits for the warmup to finish before
                // moving to LOOP, and LOOP becomes LOOP2 after 0.5 seconds of fire. Releasing the
                // minigun at any stage passes through END, except from WARMUP, which drops
                // straight back to IDLE.
                crossbowTransitions.Add(new FSMTransitionMetadata("IDLE", "WARMUP", new FSMTransitionCriteria(() => isMinigunFiring)));
                crossbowTransitions.Add(new FSMTransitionMetadata("WARMUP", "WARMUP2", new FSMTransitionCriteria(() => true), activateOnEnd: true));
                crossbowTransitions.Add(new FSMTransitionMetadata("WARMUP2", "LOOP", new FSMTransitionCriteria(() => !isMinigunWarmup)));
                crossbowTransitions.Add(new FSMTransitionMetadata("LOOP", "LOOP2", new FSMTransitionCriteria(() => minigunFireTimer >= 0.5f)));
                crossbowTransitions.Add(new FSMTransitionMetadata("WARMUP", "IDLE", new FSMTransitionCriteria(() => !isMinigunFiring)));
                crossbowTransitions.Add(new FSMTransitionMetadata("WARMUP2", "END", new FSMTransitionCriteria(() => !isMinigunFiring)));
                crossbowTransitions.Add(new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() => !isMinigunFiring)));
                crossbowTransitions.Add(new FSMTransitionMetadata("LOOP2", "END", new FSMTransitionCriteria(() => !isMinigunFiring)));
                crossbowTransitions.Add(new FSMTransitionMetadata("END", "IDLE", new FSMTransitionCriteria(() => !isMinigunFiring)));
            }
            crossbowAnimator.SetTransition(crossbowTransitions);
        }
        if ((bool)ammoCompressionFxAnimator)
        {
            // The compression effect plays BEGIN once when ammo is compressed, then stays in CYCLE
            // until the compressed shot is fired or cleared.
            List<FSMTransitionMetadata> compressionFxTransitions = new List<FSMTransitionMetadata>
            {
                new FSMTransitionMetadata("IDLE", "BEGIN", new FSMTransitionCriteria(() => hasCompressedAmmo)),
                new FSMTransitionMetadata("BEGIN", "CYCLE", new FSMTransitionCriteria(() => true), activateOnEnd: true),
                new FSMTransitionMetadata("CYCLE", "IDLE", new FSMTransitionCriteria(() => !hasCompressedAmmo))
            };
            ammoCompressionFxAnimator.SetTransition(compressionFxTransitions);
        }
    }

    /// <summary>
    /// The reload bar is a separately instantiated object, so it is destroyed together with this
    /// weapon.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if ((bool)reloadBar)
        {
            UnityEngine.Object.Destroy(reloadBar.gameObject);
            reloadBar = null;
        }
    }

    /// <summary>
    /// Runs server logic first, then client visuals. On the server it ticks cooldowns, reconciles
    /// magazine sizes with the owner's stats, computes the fire rate, applies or removes the slows,
    /// and fires minigun shots. It then handles exactly one of reloading, basic firing or idle
    /// auto-reload. On clients it manages the minigun sound, the reload bar, and the ice or minigun
    /// animation state.
    /// </summary>
    private void Update()
    {
        // Counts down on both server and client. The crit refund handlers act only when it is at
        // or below 0.
        addAmmoWhenCritiaclTimer -= Time.deltaTime;
        if (isServer)
        {
            if (!iceBuffCoolDownTimer.Check())
            {
                iceBuffCoolDownTimer.AddTimer(Time.deltaTime);
            }
            // Each time the reset timer elapses, one stack of the continue bonus is removed rather
            // than all of them.
            if (continueBonusCount > 0 && continueBonusResetTimer.Update(Time.deltaTime))
            {
                continueBonusCount--;
            }
            // Clamps the magazine count down when the additional-magazine stat drops, for example
            // from 3 allowed magazines to 1. It never raises the count, which is refilled only by
            // a reload, a dash reload or AddAmmo.
            int additionalMagazines = Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWADDITIONALMAGAZINE");
            int maxSpareMagazines = defaultMagazineCount + additionalMagazines;
            if (remainingMagazineCount > maxSpareMagazines)
            {
                NetworkremainingMagazineCount = maxSpareMagazines;
            }
            int magazineCapacity = defaultMagazineCapacity + Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWAMMO");
            // Capacity follows the CROSSBOWAMMO stat. If it shrinks, for example from 8 to 6 with
            // 7 loaded, the loaded ammo is cut to 6, while a growing capacity leaves the loaded
            // ammo as it was.
            if (magazineCapacity != currentMagazineCapacity)
            {
                NetworkcurrentMagazineCapacity = magazineCapacity;
                if (ammoInCurrentMagazine > currentMagazineCapacity)
                {
                    NetworkammoInCurrentMagazine = currentMagazineCapacity;
                }
            }
            // Base multiplier for fireIntervalTimer: 1 normally, and 0 while the owner cannot move
            // or is dead, so held fire stalls. GRENADEATTACK and FIXEDATTACKSPEED below replace
            // this value outright, including the 0.
            float fireRate;
            if (Networkowner.unitAvatar.CanMove && !Networkowner.unitAvatar.IsDead)
            {
                fireRate = 1f;
            }
            else
            {
                fireRate = 0f;
            }
            if ((bool)Networkowner)
            {
                // The slow and the MG bonus need active fire by a living, mobile owner outside a
                // reload. Any other state removes the slow and zeroes the bonus.
                if ((isFiring && Networkowner.unitAvatar.CanMove && !Networkowner.unitAvatar.IsDead) && !isReloading)
                {
                    if (!isSpeedDecreased)
                    {
                        Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier - decreaseSpeed;
                        isSpeedDecreased = true;
                    }
                    if (Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWMG") > 0)
                    {
                        crossbowMGBonus += Time.deltaTime * 0.665f;
                        if (crossbowMGBonus > 0.6f)
                        {
                            crossbowMGBonus = 0.6f;
                        }
                    }
                }
                else
                {
                    if (isSpeedDecreased)
                    {
                        Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier + decreaseSpeed;
                        isSpeedDecreased = false;
                    }
                    crossbowMGBonus = 0f;
                }

                // On the default path, ATTACKSPEED 30 with a full MG bonus gives 1 + 0.3 + 0.6 =
                // 1.9. A move-speed multiplier of 1.2 with MOVESPEEDTOATTACKSPEED adds 0.2, and
                // ICEBUFF_DECREASEATTACKSPEED 50 subtracts 0.5. FIXEDATTACKSPEED 150 would give
                // exactly 1.5 and ignore all of these.
                if (Networkowner.unitAvatar.GetCustomStatUnsafe("GRENADEATTACK") > 0)
                {
                    fireRate = 1f;
                }
                else if (Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDATTACKSPEED") > 0)
                {
                    fireRate = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDATTACKSPEED") / 100f;
                }
                else
                {
                    fireRate += Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED") / 100f + crossbowMGBonus;
                    if (Networkowner.unitAvatar.GetCustomStatUnsafe("MOVESPEEDTOATTACKSPEED") > 0)
                    {
                        float extraMoveSpeed = Networkowner.unitAvatar.moveSpeedMultiplier - 1f;
                        if (extraMoveSpeed > 0f)
                        {
                            fireRate += extraMoveSpeed;
                        }
                    }
                    int iceBuffAttackSpeedDecrease = Networkowner.unitAvatar.GetCustomStatUnsafe("ICEBUFF_DECREASEATTACKSPEED");
                    if (iceBuffAttackSpeedDecrease > 0)
                    {
                        fireRate -= iceBuffAttackSpeedDecrease / 100f;
                    }
                }
                // The minigun slow has its own flag, so it stacks with the firing slow and each
                // one is restored on its own.
                if (isMinigunFiring && !Networkowner.unitAvatar.IsDead)
                {
                    if (!isMinigunSpeedDecreased)
                    {
                        Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier - minigunDecreaseSpeed;
                        isMinigunSpeedDecreased = true;
                    }
                }
                else if (isMinigunSpeedDecreased)
                {
                    Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier + minigunDecreaseSpeed;
                    isMinigunSpeedDecreased = false;
                }
            }
            // Basic fire accumulates time scaled by fireRate, so at a rate of 0 it makes no
            // progress and at 2 it fills twice as fast.
            fireIntervalTimer.AddTimer(Time.deltaTime * fireRate);
            minigunFireIntervalTimer.AddTimer(Time.deltaTime);
            // A minigun shot needs no active owner swing and a finished warmup. warmupTimer
            // advances only while the minigun runs, and LateUpdate resets it each time the minigun
            // starts.
            if (isMinigunFiring && Networkowner.currentWeaponSwing == -1 && warmupTimer.Update(Time.deltaTime))
            {
                NetworkisMinigunWarmup = false;
                if (minigunFireIntervalTimer.Update())
                {
                    Networkowner.SetAttackDirection(Networkowner.aimedPositionClientside);
                    bool canFire = true;
                    // Running short of MP stops the minigun at once. When base.connectionToClient
                    // is null the warning is spawned here, otherwise it is sent to the owning
                    // client.
                    if (Networkowner.unitAvatar.MP < SpecialAttackCost)
                    {
                        if (base.connectionToClient == null)
                        {
                            UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
                        }
                        else
                        {
                            TargetMpWarning(base.connectionToClient);
                        }
                        NetworkisMinigunFiring = false;
                        canFire = false;
                    }
                    if (canFire)
                    {
                        Vector3 attackDirection = Networkowner.attackDirection;
                        // Each minigun shot is wrapped in its own begin and end of the
                        // special-attack animation. It has a LIGHTNINGCROSSBOW-percent chance of
                        // firing lightningArrow instead of the first basic combo swing.
                        Networkowner.BeginSpecialAttackAnimationFullyManual(0);
                        int lightningChance = Networkowner.unitAvatar.GetCustomStatUnsafe("LIGHTNINGCROSSBOW");
                        if (UnityEngine.Random.Range(0, 100) < lightningChance)
                        {
                            Networkowner.CreateSpecialAttackSwingFullyManual(lightningArrow, FirePosition_SpecialAttack(0), attackDirection, null, 1f, 0, 0, specialAttackCost);
                        }
                        else
                        {
                            Networkowner.CreateSpecialAttackSwingFullyManual(basicComboAttacks[0], FirePosition_SpecialAttack(0), attackDirection, null, 1f, 0, 0, specialAttackCost);
                        }
                        Networkowner.EndAttackAnimationFullyManual();
                        // MP is charged in whole units from the effective cost. With a cost of
                        // 0.75, the first shot charges nothing and the second charges 1 with 0.5
                        // carried over.
                        accumulatedSpecialAttackCost += SpecialAttackCost;
                        if (accumulatedSpecialAttackCost >= 1f)
                        {
                            int wholeMpCost = (int)accumulatedSpecialAttackCost;
                            accumulatedSpecialAttackCost -= wholeMpCost;
                            Networkowner.unitAvatar.UseMp(wholeMpCost);
                        }
                        // The NoTrigger variant spawns the muzzle effects without setting the
                        // owner's attack animation trigger.
                        RpcCreateBasicAttackFx_NoTrigger(Networkowner.shoulder.swingPoint.position, attackDirection);
                        autoReloatTimer = 0f;
                    }
                }
            }
            // Reloading takes precedence over firing, so no basic shot is fired while isReloading
            // is set.
            if (isReloading)
            {
                float reloadSpeed;
                if (isFastReloading)
                {
                    reloadSpeed = fastReloadSpeed;
                }
                else
                {
                    reloadSpeed = 1f;
                }
                // Reload speed is 1, or fastReloadSpeed during a fast reload, plus
                // CROSSBOWRELOADSPEED percent. A stat of 50 gives 1.5, which finishes the default
                // 2-second reload in about 1.33 seconds.
                reloadSpeed += Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWRELOADSPEED") * 0.01f;
                NetworkreloadTimer = reloadTimer + Time.deltaTime * reloadSpeed;
                if (reloadTimer >= reloadTime)
                {
                    NetworkreloadTimer = 0f;
                    // FIXEDAMMO overrides the magazine system: the loaded magazine gets exactly
                    // that many shots and the magazine count becomes 0, so the next empty magazine
                    // triggers a reload.
                    int fixedAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO");
                    if (fixedAmmo > 0)
                    {
                        NetworkammoInCurrentMagazine = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO");
                        NetworkremainingMagazineCount = 0;
                    }
                    else
                    {
                        NetworkammoInCurrentMagazine = currentMagazineCapacity;
                        // additionalMagazines is the CROSSBOWADDITIONALMAGAZINE value read at the top
                        // of this server block.
                        NetworkremainingMagazineCount = defaultMagazineCount + additionalMagazines;
                    }
                    NetworkisReloading = false;
                    isFastReloading = false;
                    RpcReloadComplete();
                }
            }
            else if (isFiring)
            {
                // A shot needs both no active owner swing and an elapsed fire interval. The
                // direction is refreshed from the client's aim just before firing.
                if (Networkowner.currentWeaponSwing == -1 && fireIntervalTimer.Update())
                {
                    Networkowner.SetAttackDirection(Networkowner.aimedPositionClientside);
                    if (ammoInCurrentMagazine > 0)
                    {
                        bool consumesAmmo = true;
                        Vector3 shotDirection = Networkowner.attackDirection;
                        // While the ice buff is active every shot is iceArrow. Swing 1 is used for
                        // the last shot of a magazine, unless the buff grants infinite ammo, in
                        // which case swing 0 is always used.
                        if (Networkowner.unitAvatar.GetCustomStatUnsafe("ICECROSSBOWBUFF") > 0)
                        {
                            int swingIdx = 0;
                            if (infiniteAmmoDuringBuff)
                            {
                                consumesAmmo = false;
                            }
                            else if (ammoInCurrentMagazine % currentMagazineCapacity == 1)
                            {
                                swingIdx = 1;
                            }
                            Networkowner.BeginAttackAnimationFullyManual(swingIdx);
                            Networkowner.CreateBasicAttackSwingFullyManual(iceArrow, swingIdx, shotDirection, 1);
                            Networkowner.EndAttackAnimationFullyManual();
                            RpcCreateBasicAttackFx_Ice();
                            RpcCreateBasicAttackFx(Networkowner.shoulder.swingPoint.position, shotDirection);
                        }
                        else
                        {
                            // Swing 1 marks the last shot of a magazine. With capacity 6, ammo 1
                            // gives 1 % 6 = 1 and swing 1, while ammo 6 gives 0 and swing 0. With
                            // capacity 1 the remainder is always 0, and an overfilled magazine of
                            // 7 at capacity 6 also yields swing 1.
                            int swingIdx = ((ammoInCurrentMagazine % currentMagazineCapacity == 1) ? 1 : 0);
                            int lightningChance = Networkowner.unitAvatar.GetCustomStatUnsafe("LIGHTNINGCROSSBOW");
                            Networkowner.BeginAttackAnimationFullyManual(swingIdx);
                            if (UnityEngine.Random.Range(0, 100) < lightningChance)
                            {
                                Networkowner.CreateBasicAttackSwingFullyManual(lightningArrow, swingIdx, shotDirection, 0);
                                RpcCreateBasicAttackFx_Lightning();
                            }
                            else
                            {
                                // Compressed ammo travels as a swing parameter so GetBasicAttack
                                // picks the compressed swing. The compressed shot is the single
                                // remaining round, so with a capacity above 1 it uses
                                // compressedAmmoAttacks[1].
                                string swingParameter = (hasCompressedAmmo ? "COMPRESSEDAMMO" : "");
                                Networkowner.CreateBasicAttackSwing_ManualDirection(swingIdx, shotDirection, swingParameter);
                                RpcCreateBasicAttackFx(swingIdx, swingParameter);
                            }
                            Networkowner.EndAttackAnimationFullyManual();
                        }
                        if (consumesAmmo)
                        {
                            NetworkammoInCurrentMagazine = ammoInCurrentMagazine - 1;
                        }
                        // Any basic shot clears the special-attack continue-bonus stacks.
                        continueBonusCount = 0;
                        RpcCreateBasicAttackFx(Networkowner.shoulder.swingPoint.position, shotDirection);
                        autoReloatTimer = 0f;
                    }
                    // With capacity 6 and three magazines, the count drops to 2 and ammo refills
                    // after 6 shots, drops to 1 after 12, and after 18 a reload restores all
                    // three. This check also runs when no shot was fired because the magazine was
                    // already empty.
                    if (ammoInCurrentMagazine <= 0)
                    {
                        if (remainingMagazineCount > 1)
                        {
                            NetworkremainingMagazineCount = remainingMagazineCount - 1;
                            NetworkammoInCurrentMagazine = currentMagazineCapacity;
                        }
                        else
                        {
                            ReloadOnServer();
                        }
                    }
                }
            }
            else
            {
                // Idle branch. Full means the magazine capacity and the default plus additional
                // magazine count, or FIXEDAMMO shots and a count of 0 when that stat is set.
                int fullMagazineAmmo = currentMagazineCapacity;
                if (Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO") > 0)
                {
                    fullMagazineAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO");
                }
                int fullSpareMagazines = defaultMagazineCount + additionalMagazines;
                if (Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO") > 0)
                {
                    fullSpareMagazines = 0;
                }
                // The auto-reload count rises only outside battle with no compressed ammo waiting,
                // and after 1.5 seconds of that a reload starts. Returning to full, entering
                // battle or compressing restarts the count.
                if ((ammoInCurrentMagazine < fullMagazineAmmo || remainingMagazineCount < fullSpareMagazines) && !hasCompressedAmmo && (bool)Networkowner && (bool)Networkowner.unitAvatar && !Networkowner.unitAvatar.IsInBattle)
                {
                    autoReloatTimer += Time.deltaTime;
                }
                else
                {
                    autoReloatTimer = 0f;
                }
                if (autoReloatTimer >= 1.5f)
                {
                    autoReloatTimer = 0f;
                    ReloadOnServer();
                }
            }
        }
        if (isClient)
        {
            // The client-side sound follows the synced flags and plays only after the warmup. A
            // local flag ensures Play and Stop are each issued once per burst.
            if (isMinigunFiring && !isMinigunWarmup)
            {
                if (!isMinigunFiringSoundPlaying)
                {
                    if ((bool)minigunFiringSound)
                    {
                        minigunFiringSound.Play();
                    }
                    isMinigunFiringSoundPlaying = true;
                }
            }
            else if (isMinigunFiringSoundPlaying)
            {
                if ((bool)minigunFiringSound)
                {
                    minigunFiringSound.Stop();
                }
                isMinigunFiringSoundPlaying = false;
            }
            if ((bool)reloadBar && (bool)Networkowner)
            {
                // Places the bar just below the owner and sets its fill from reload progress, so 1
                // of 2 seconds gives 0.5.
                reloadBar.transform.position = Networkowner.transform.position + new Vector3(0f, -0.46875f);
                reloadBar.reloadRatio = reloadTimer / reloadTime;
            }
            if (specialAttackType == ESpecialAttackType.IceBuff)
            {
                // Polled rather than event-driven: once every iceLoopFxTimer period, clients
                // re-read ICECROSSBOWBUFF to show the loop effect and the transformed animation.
                if (iceLoopFxTimer.Update(Time.deltaTime) && (bool)Networkowner && (bool)Networkowner.unitAvatar)
                {
                    int iceCrossbowBuff = Networkowner.unitAvatar.GetCustomStatUnsafe("ICECROSSBOWBUFF");
                    if ((bool)iceLoopFxObject)
                    {
                        iceLoopFxObject.SetActive(iceCrossbowBuff > 0);
                    }
                    isIceBuffTransformed = iceCrossbowBuff > 0;
                }
            }
            else if (specialAttackType == ESpecialAttackType.Minigun && isMinigunFiring && !isMinigunWarmup)
            {
                minigunFireTimer += Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// Restarts held actions on the server once the owner's swing has ended. A held attack button
    /// resumes basic fire, and with the Minigun type a held sub button starts a fresh warmup and
    /// cancels basic fire. Because this runs after Update, the flags take effect in the next
    /// frame's Update.
    /// </summary>
    private void LateUpdate()
    {
        if (isServer)
        {
            if (isAttackButtonDown && !isFiring && !isMinigunFiring && Networkowner.currentWeaponSwing == -1 && Networkowner.unitAvatar.CanMove)
            {
                NetworkisFiring = true;
                if ((bool)Networkowner)
                {
                    Networkowner.NetworkattackDirectionAiming = true;
                }
            }
            if (specialAttackType == ESpecialAttackType.Minigun && isSubAttackButtonDown && !isMinigunFiring && Networkowner.currentWeaponSwing == -1 && Networkowner.unitAvatar.CanMove)
            {
                NetworkisMinigunFiring = true;
                NetworkisFiring = false;
                warmupTimer.Ratio = 0f;
                minigunFireTimer = 0f;
                NetworkisMinigunWarmup = true;
                if ((bool)Networkowner)
                {
                    Networkowner.NetworkattackDirectionAiming = true;
                }
            }
        }
    }

    /// <summary>
    /// Refunds ammo. If the loaded magazine is below capacity, the amount is added even past
    /// capacity, so 5 of 6 plus 2 gives 7. If it is full and a magazine slot is free, the count
    /// rises by one and the loaded ammo is set to just the amount; with no free slot nothing is
    /// added. In every case a running reload is ended without a refill.
    /// </summary>
    public void AddAmmo(int amount)
    {
        if (ammoInCurrentMagazine >= currentMagazineCapacity)
        {
            int additionalMagazines = Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWADDITIONALMAGAZINE");
            if (remainingMagazineCount < defaultMagazineCount + additionalMagazines)
            {
                NetworkremainingMagazineCount = remainingMagazineCount + 1;
                NetworkammoInCurrentMagazine = amount;
            }
        }
        else
        {
            NetworkammoInCurrentMagazine = ammoInCurrentMagazine + amount;
        }
        if (isReloading)
        {
            NetworkisReloading = false;
        }
    }

    /// <summary>
    /// Sums compressed-ammo and dash-count bonuses in percent. Five compressed shots with an
    /// ammoCompressionDamageBonus constant of c give 5c, and DASHCOUNTDAMAGE 4 with DASHCOUNT 3
    /// adds 12. The idx argument does not affect the result.
    /// </summary>
    public override int GetAdditionalBasicAttackDamagePercent(int idx)
    {
        int bonusPercent = 0;
        if (hasCompressedAmmo)
        {
            bonusPercent += compressedAmmoCount * KeywordDatabase.GetConstValue("ammoCompressionDamageBonus", true);
        }
        int dashCountDamage = Networkowner.unitAvatar.GetCustomStatUnsafe("DASHCOUNTDAMAGE");
        if (dashCountDamage > 0)
        {
            bonusPercent += dashCountDamage * Networkowner.unitAvatar.GetCustomStatUnsafe("DASHCOUNT");
        }
        return bonusPercent;
    }

    /// <summary>
    /// After the base handler runs, a critical or execution hit can refund ammo, throttled for 0.05
    /// seconds. Electric arrows add dark clouds and the electric debuff to unit victims. While
    /// ICECROSSBOWBUFF is active, unit victims also receive frostbite.
    /// </summary>
    protected override void OnAttack_Basic(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        base.OnAttack_Basic(victim, damage, projectile);
        if (!Networkowner)
        {
            return;
        }
        if (damage.IsCriticalOrExecutionAttack && addAmmoWhenCritiaclTimer <= 0f)
        {
            int refundAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("ADDAMMOWHENCRITICAL");
            if (refundAmmo > 0)
            {
                AddAmmo(refundAmmo);
                addAmmoWhenCritiaclTimer = 0.05f;
            }
        }
        // Lightning hits are identified by the projectile's swing id rather than by the fire data
        // object.
        if (projectile.swingId == "ELECTRICARROW" && victim is UnitAvatar unitAvatar)
        {
            int cloudCount = Networkowner.unitAvatar.GetCustomStatUnsafe("LIGHTNINGCROSSBOW_CLOUD");
            if (cloudCount > 0 && (bool)Networkowner.unitAvatar.Inventory)
            {
                ComboEffectBase x = Networkowner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
                if (x != null && x.isEnabled && x is ComboEffect_DarkCloud comboEffect_DarkCloud)
                {
                    comboEffect_DarkCloud.AddCloud(cloudCount);
                }
            }
            if (electricDebuffPrefab != null)
            {
                unitAvatar.ApplyDebuff(electricDebuffPrefab, Networkowner.unitAvatar);
            }
        }
        // Exits early when there is no frostbite prefab or no ice buff. This check comes last, so
        // the refund and lightning effects above still apply.
        if (!(frostbiteDebuffPrefab != null) || Networkowner.unitAvatar.GetCustomStatUnsafe("ICECROSSBOWBUFF") <= 0)
        {
            return;
        }
        UnitAvatar victimAvatar = victim as UnitAvatar;
        if (victimAvatar != null)
        {
            victimAvatar.ApplyDebuff(frostbiteDebuffPrefab, Networkowner.unitAvatar);
        }
    }

    /// <summary>
    /// Dash hits share the crit refund with basic hits but set a longer throttle of 0.2 seconds, as
    /// special hits do.
    /// </summary>
    protected override void OnAttack_Dash(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        base.OnAttack_Dash(victim, damage, projectile);
        if ((bool)Networkowner && damage.IsCriticalOrExecutionAttack && addAmmoWhenCritiaclTimer <= 0f)
        {
            int refundAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("ADDAMMOWHENCRITICAL");
            if (refundAmmo > 0)
            {
                AddAmmo(refundAmmo);
                addAmmoWhenCritiaclTimer = 0.2f;
            }
        }
    }

    protected override void OnAttack_Special(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        base.OnAttack_Special(victim, damage, projectile);
        if ((bool)Networkowner && damage.IsCriticalOrExecutionAttack && addAmmoWhenCritiaclTimer <= 0f)
        {
            int refundAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("ADDAMMOWHENCRITICAL");
            if (refundAmmo > 0)
            {
                AddAmmo(refundAmmo);
                addAmmoWhenCritiaclTimer = 0.2f;
            }
        }
    }

    /// <summary>
    /// Seeds the reload bar with the current synced values. Later changes reach it through the
    /// hooks.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        if ((bool)reloadBar)
        {
            reloadBar.SetMagazineCapacity(currentMagazineCapacity);
            reloadBar.SetMagazineCount(remainingMagazineCount);
            reloadBar.SetAmmoInCurrentMagazine(ammoInCurrentMagazine);
        }
    }

    /// <summary>
    /// Subscribes the compressed-ammo and grenade handling to basic attack creation on the server
    /// only. OnStopServer removes the subscription.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        onBasicAttackCreated += OnBasicAttackCreated;
    }

    /// <summary>
    /// Detaches the dash and basic-attack handlers and removes the compression HUD entry.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();
        if ((bool)prevController && (bool)prevController.unitAvatar)
        {
            prevController.unitAvatar.OnDashServerside -= OnBeginDashServerside;
        }
        onBasicAttackCreated -= OnBasicAttackCreated;
        Networkowner.unitAvatar.DestroyEffectHUD("AmmoCompressed");
    }

    /// <summary>
    /// On the server, moves the dash subscription from the previous controller's avatar to the new
    /// one, so only one avatar drives OnBeginDashServerside. It then ends any running ice buff,
    /// restores the default capacity, a full magazine and the default magazine count, and sets the
    /// ice cooldown ratio to 1.
    /// </summary>
    protected override void OnInitialized(WeaponControllerSimple controller)
    {
        base.OnInitialized(controller);
        if (isServer)
        {
            if ((bool)prevController && (bool)prevController.unitAvatar)
            {
                prevController.unitAvatar.OnDashServerside -= OnBeginDashServerside;
            }
            prevController = controller;
            if ((bool)prevController && (bool)prevController.unitAvatar)
            {
                prevController.unitAvatar.OnDashServerside += OnBeginDashServerside;
            }
        }
        if (isServer)
        {
            if ((bool)Networkowner && (bool)Networkowner.unitAvatar && specialAttackType == ESpecialAttackType.IceBuff && iceBuffPrefab != null)
            {
                Networkowner.unitAvatar.ForcedEndBuff(iceBuffPrefab.ID);
            }
            // Capacity is reset before the loaded ammo is copied from it, so the magazine is
            // filled to the default capacity.
            NetworkcurrentMagazineCapacity = defaultMagazineCapacity;
            NetworkammoInCurrentMagazine = currentMagazineCapacity;
            NetworkremainingMagazineCount = defaultMagazineCount;
            iceBuffCoolDownTimer.Ratio = 1f;
        }
    }

    /// <summary>
    /// With DASHRELOAD, every server-side dash completes a reload at once under the same refill
    /// rules as a finished reload, whether or not a reload was running.
    /// </summary>
    private void OnBeginDashServerside(Vector2 direction, bool isDashCostPaid)
    {
        if ((bool)Networkowner && (bool)Networkowner.unitAvatar && Networkowner.unitAvatar.GetCustomStatUnsafe("DASHRELOAD") > 0)
        {
            NetworkreloadTimer = 0f;
            NetworkisReloading = false;
            isFastReloading = false;
            int fixedAmmo = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO");
            if (fixedAmmo > 0)
            {
                NetworkammoInCurrentMagazine = Networkowner.unitAvatar.GetCustomStatUnsafe("FIXEDAMMO");
                NetworkremainingMagazineCount = 0;
            }
            else
            {
                NetworkammoInCurrentMagazine = currentMagazineCapacity;
                int additionalMagazines = Networkowner.unitAvatar.GetCustomStatUnsafe("CROSSBOWADDITIONALMAGAZINE");
                NetworkremainingMagazineCount = defaultMagazineCount + additionalMagazines;
            }
            RpcReloadComplete();
        }
    }

    /// <summary>
    /// Undoes both move-speed slows if they were applied, drops held-button state, and stops basic
    /// fire and the minigun, so LateUpdate has nothing pending to resume.
    /// </summary>
    public override void CancelWeaponAction()
    {
        base.CancelWeaponAction();
        if (isSpeedDecreased)
        {
            Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier + decreaseSpeed;
            isSpeedDecreased = false;
        }
        if (isMinigunSpeedDecreased)
        {
            Networkowner.unitAvatar.NetworklocalMoveSpeedMultiplier = Networkowner.unitAvatar.localMoveSpeedMultiplier + minigunDecreaseSpeed;
            isMinigunSpeedDecreased = false;
        }
        crossbowMGBonus = 0f;
        NetworkisFiring = false;
        if ((bool)Networkowner)
        {
            Networkowner.NetworkattackDirectionAiming = false;
        }
        isAttackButtonDown = false;
        isSubAttackButtonDown = false;
        NetworkisMinigunFiring = false;
        NetworkisMinigunWarmup = false;
        minigunFireTimer = 0f;
        warmupTimer.Ratio = 0f;
    }

    /// <summary>
    /// Records the held button before any early return, so LateUpdate can begin fire once a running
    /// swing or the minigun ends. A dashAttack value of 1, with a dash attack available, triggers
    /// the dash animation instead of basic fire.
    /// </summary>
    public override void AttackButtonDown(int dashAttack)
    {
        base.AttackButtonDown(dashAttack);
        isAttackButtonDown = true;
        if (Networkowner.currentWeaponSwing != -1)
        {
            return;
        }
        if (specialAttackType == ESpecialAttackType.Minigun && isMinigunFiring)
        {
            return;
        }
        if (dashAttack > 0 && isDashAttackAvailable >= 1 && dashAttack == 1)
        {
            Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
            return;
        }
        NetworkisFiring = true;
        if ((bool)Networkowner)
        {
            Networkowner.NetworkattackDirectionAiming = true;
        }
    }

    /// <summary>
    /// Aiming stays enabled while the minigun is still firing; SubAttackButtonUp clears it in that
    /// case.
    /// </summary>
    public override void AttackButtonUp()
    {
        base.AttackButtonUp();
        NetworkisFiring = false;
        isAttackButtonDown = false;
        if ((bool)Networkowner && !isMinigunFiring)
        {
            Networkowner.NetworkattackDirectionAiming = false;
        }
    }

    /// <summary>
    /// Checks run in order: no active owner swing, then for AmmoCompression no compressed ammo
    /// already waiting, then MP at least the effective cost. The MP check applies to every type,
    /// including Minigun, which only records the held button here.
    /// </summary>
    public override void SubAttackButtonDown()
    {
        base.SubAttackButtonDown();
        if (Networkowner.currentWeaponSwing != -1)
        {
            return;
        }
        if (specialAttackType == ESpecialAttackType.AmmoCompression && hasCompressedAmmo)
        {
            if (base.connectionToClient == null)
            {
                LocalCompressedAmmoWarning();
            }
            else
            {
                TargetAlreadyCompressedAmmoWarning(base.connectionToClient);
            }
            return;
        }
        if (Networkowner.unitAvatar.MP < SpecialAttackCost)
        {
            if (base.connectionToClient == null)
            {
                UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
            }
            else
            {
                TargetMpWarning(base.connectionToClient);
            }
            return;
        }
        switch (specialAttackType)
        {
            case ESpecialAttackType.FireBullet:
                {
                    // The effective cost is truncated when charged, and the same value is passed
                    // to the owner for the MP-consumed trigger. SweepNum is set to 1 for the mini
                    // drone and 0 otherwise.
                    int mpCost = (int)SpecialAttackCost;
                    Networkowner.unitAvatar.UseMp(mpCost);
                    Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(mpCost);
                    Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
                    if (useMiniDrone)
                    {
                        Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 1);
                    }
                    else
                    {
                        Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 0);
                    }
                    break;
                }
            case ESpecialAttackType.FastReload:
                // Requires a missing shot or a magazine count below defaultMagazineCount, which
                // leaves out additional magazines. If a reload is already running, ReloadOnServer
                // does nothing and that reload continues at fastReloadSpeed.
                if (!isFastReloading && (ammoInCurrentMagazine < currentMagazineCapacity || remainingMagazineCount < defaultMagazineCount))
                {
                    Networkowner.unitAvatar.UseMp((int)SpecialAttackCost);
                    RpcFastReload();
                    isFastReloading = true;
                    ReloadOnServer();
                }
                break;
            case ESpecialAttackType.IceBuff:
                // Casting needs the cooldown finished and a buff prefab. It sets the server's
                // transformed flag and restarts the cooldown from 0.
                if (iceBuffCoolDownTimer.Check() && (bool)iceBuffPrefab)
                {
                    RpcCreateIceBuffFx();
                    Networkowner.unitAvatar.UseMp((int)SpecialAttackCost);
                    Networkowner.unitAvatar.ApplyBuff(iceBuffPrefab, 1f, null);
                    isIceBuffTransformed = true;
                    iceBuffCoolDownTimer.Ratio = 0f;
                }
                break;
            case ESpecialAttackType.AmmoCompression:
                // Folds all loaded shots but one into a single stronger shot: with 6 loaded,
                // compressedAmmoCount becomes 5 and 1 shot remains. It needs at least 2 shots and
                // no reload in progress, and it shows the count on the owner's HUD.
                if (!isReloading)
                {
                    if (!hasCompressedAmmo)
                    {
                        if (ammoInCurrentMagazine > 1)
                        {
                            Networkowner.unitAvatar.UseMp((int)SpecialAttackCost);
                            NetworkhasCompressedAmmo = true;
                            compressedAmmoCount = ammoInCurrentMagazine - 1;
                            NetworkammoInCurrentMagazine = 1;
                            Networkowner.unitAvatar.CreateEffectHUD("AMMO_COMPRESSED", "AmmoCompressed");
                            Networkowner.unitAvatar.SetEffectHUDValue("AmmoCompressed", compressedAmmoCount.ToString());
                        }
                        else if (base.connectionToClient == null)
                        {
                            LocalNoAmmoWarning();
                        }
                        else
                        {
                            TargetNoAmmoWarning(base.connectionToClient);
                        }
                    }
                }
                break;
            case ESpecialAttackType.Minigun:
                // LateUpdate starts the minigun itself for as long as this flag stays set.
                isSubAttackButtonDown = true;
                break;
        }
    }

    /// <summary>
    /// Releasing the sub button stops the minigun, its warmup and its aim, so the next hold starts
    /// a new warmup.
    /// </summary>
    public override void SubAttackButtonUp()
    {
        base.SubAttackButtonUp();
        isSubAttackButtonDown = false;
        if (specialAttackType == ESpecialAttackType.Minigun && isMinigunFiring)
        {
            NetworkisMinigunFiring = false;
            NetworkisMinigunWarmup = false;
            minigunFireTimer = 0f;
            warmupTimer.Ratio = 0f;
            if ((bool)Networkowner)
            {
                Networkowner.NetworkattackDirectionAiming = false;
            }
        }
    }

    public override bool HasReloadInput => true;

    public override void ReloadButtonDown()
    {
        base.ReloadButtonDown();
        ReloadOnServer();
    }

    /// <summary>
    /// Starts a reload only once; repeated calls during a reload do nothing. The Rpc receives
    /// isReloading before it is set, so the value is always false here and clients play the reload
    /// sound. Any compressed ammo is discarded along with its HUD entry.
    /// </summary>
    private void ReloadOnServer()
    {
        if (!isReloading)
        {
            RpcReload(isReloading);
            NetworkisReloading = true;
            if (hasCompressedAmmo)
            {
                NetworkhasCompressedAmmo = false;
                compressedAmmoCount = 0;
                Networkowner.unitAvatar.DestroyEffectHUD("AmmoCompressed");
            }
        }
    }

    /// <summary>
    /// Shown only on the owning client, at a random point within one unit of the owner.
    /// </summary>
    [TargetRpc]
    private void TargetMpWarning(NetworkConnectionToClient conn)
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
    }

    [TargetRpc]
    private void TargetAlreadyCompressedAmmoWarning(NetworkConnectionToClient conn)
    {
        LocalCompressedAmmoWarning();
    }

    /// <summary>
    /// Called directly when base.connectionToClient is null, and through the TargetRpc otherwise.
    /// </summary>
    private void LocalCompressedAmmoWarning()
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Already Compressed!", new Color(0.7f, 0.25f, 0f, 1f));
    }

    [TargetRpc]
    private void TargetNoAmmoWarning(NetworkConnectionToClient conn)
    {
        LocalNoAmmoWarning();
    }

    private void LocalNoAmmoWarning()
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("No Ammo!", Color.gray);
    }

    /// <summary>
    /// Plays the cast sound and the burst effect, and restarts the transform effect animation from
    /// its first frame, activating its object if it is hidden.
    /// </summary>
    [ClientRpc]
    private void RpcCreateIceBuffFx()
    {
        if (!iceBuffSound.IsNull && (bool)Networkowner)
        {
            RuntimeManager.PlayOneShot(iceBuffSound, Networkowner.transform.position);
        }
        if ((bool)iceBuffFxPrefab && (bool)mainWeaponBody)
        {
            SpriteFx.Pool.Spawn(iceBuffFxPrefab, mainWeaponBody.transform.position);
        }
        if ((bool)iceSniperTransformFxAnimator)
        {
            if (!iceSniperTransformFxAnimator.gameObject.activeSelf)
            {
                iceSniperTransformFxAnimator.gameObject.SetActive(true);
            }
            iceSniperTransformFxAnimator.ResetIdx();
        }
    }

    /// <summary>
    /// With continueBonus, the projectile takes the stacks counted before it, so shots in a chain
    /// get +0, +10, +20 percent and so on, up to +50 from the sixth shot on. The mini drone adds
    /// (MaxMp - 50) times miniDroneAddDamagePercentPerMP, so MaxMp 120 at a rate of 2 gives +140
    /// percent, and MaxMp at or below 50 adds nothing.
    /// </summary>
    protected override void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
    {
        base.OnSpecialAttackCreated(idx, projectile);
        if (continueBonus && (bool)projectile)
        {
            projectile.additionalDamagePercent += continueBonusCount * 10;
            continueBonusCount++;
            if (continueBonusCount > 5)
            {
                continueBonusCount = 5;
            }
            continueBonusResetTimer.SetTimer();
        }
        if (useMiniDrone && (bool)projectile && (bool)Networkowner)
        {
            int mpIsUsed = 50;
            int maxMp = Networkowner.unitAvatar.MaxMp;
            float droneBonusPercent = Mathf.Max(0, maxMp - mpIsUsed) * miniDroneAddDamagePercentPerMP;
            projectile.additionalDamagePercent += droneBonusPercent;
        }
    }

    /// <summary>
    /// Plays the swing effects for the given swing index and parameter on clients, where -1 means
    /// no swing.
    /// </summary>
    [ClientRpc]
    private void RpcCreateBasicAttackFx(int fireId, string parameter)
    {
        if (fireId != -1)
        {
            CreateBasicAttackSwingFx(fireId, parameter);
        }
    }

    [ClientRpc]
    private void RpcCreateBasicAttackFx_Lightning()
    {
        if ((bool)lightningArrow)
        {
            CreateBasicAttackSwingFxFullyManual(lightningArrow);
        }
    }

    [ClientRpc]
    private void RpcCreateBasicAttackFx_Ice()
    {
        if ((bool)iceArrow)
        {
            CreateBasicAttackSwingFxFullyManual(iceArrow);
        }
    }

    /// <summary>
    /// Channel 1 is Mirror's unreliable channel, so these muzzle effects may be dropped under
    /// packet loss. Unlike the NoTrigger variant, this one also sets the owner's attack animation
    /// trigger.
    /// </summary>
    [ClientRpc(channel = 1)]
    private void RpcCreateBasicAttackFx(Vector2 pos, Vector2 attackDirection)
    {
        LocalCreateBasicAttackFx(pos, attackDirection);
        if ((bool)Networkowner)
        {
            Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
        }
    }

    [ClientRpc(channel = 1)]
    private void RpcCreateBasicAttackFx_NoTrigger(Vector2 pos, Vector2 attackDirection)
    {
        LocalCreateBasicAttackFx(pos, attackDirection);
    }

    /// <summary>
    /// Dual wield needs at least two entries and spawns the first two, each offset randomly within
    /// 0.125 units. Single wield spawns the next entry in rotation. Both rotate the effect to the
    /// attack direction.
    /// </summary>
    private void LocalCreateBasicAttackFx(Vector2 pos, Vector2 attackDirection)
    {
        if (weaponWieldType == EWeaponWieldType.Dual)
        {
            if (basicAttackFx.Length >= 2)
            {
                SpriteFx.Pool.Spawn(basicAttackFx[0], (Vector2)(pos + UnityEngine.Random.insideUnitCircle * 0.125f)).SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(attackDirection)));
                SpriteFx.Pool.Spawn(basicAttackFx[1], (Vector2)(pos + UnityEngine.Random.insideUnitCircle * 0.125f)).SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(attackDirection)));
            }
        }
        else if (basicAttackFx.Length != 0)
        {
            SpriteFx.Pool.Spawn(basicAttackFx[currentBasicAttackFxIdx], pos).SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(attackDirection)));
            currentBasicAttackFxIdx++;
            if (currentBasicAttackFxIdx >= basicAttackFx.Length)
            {
                currentBasicAttackFxIdx = 0;
            }
        }
    }

    /// <summary>
    /// Server handler for each created basic attack. It spends any waiting compressed ammo and
    /// plays its burst effect. With GRENADEATTACK it turns the ATTACKSPEED stat into extra damage
    /// percent and, when the projectile has an explode module, into extra radius percent, since
    /// Update pins the fire rate at 1 in that case.
    /// </summary>
    private void OnBasicAttackCreated(int idx, ProjectileBase projectile)
    {
        if (hasCompressedAmmo)
        {
            RpcCreateAmmoCompressionShootFx();
            Networkowner.unitAvatar.DestroyEffectHUD("AmmoCompressed");
            NetworkhasCompressedAmmo = false;
            compressedAmmoCount = 0;
        }
        if ((bool)projectile && (bool)Networkowner && Networkowner.unitAvatar.GetCustomStatUnsafe("GRENADEATTACK") > 0)
        {
            projectile.additionalDamagePercent += Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED");
            if (projectile.TryGetComponent<BulletDestroyModule_Explode>(out var explodeModule))
            {
                explodeModule.explodeRadiusBonusPercent += Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED");
            }
        }
    }

    /// <summary>
    /// Spawns the compression burst at the effect animator, with its z rotation and direction
    /// mirrored by the owner's facing. The facing defaults to 1 when there is no rigidbody.
    /// </summary>
    [ClientRpc]
    private void RpcCreateAmmoCompressionShootFx()
    {
        if ((bool)ammoCompressionShootFx && (bool)ammoCompressionFxAnimator)
        {
            SpriteFx spriteFx = SpriteFx.Pool.Spawn(ammoCompressionShootFx, ammoCompressionFxAnimator.transform.position);
            float facing = 1f;
            if ((bool)Networkowner && (bool)Networkowner.unitAvatar && (bool)Networkowner.unitAvatar.TopdownRigidbody)
            {
                facing = Networkowner.unitAvatar.TopdownRigidbody.Direction;
            }
            spriteFx.SetRotation(new Vector3(0f, 0f, ammoCompressionFxAnimator.transform.eulerAngles.z * facing));
            spriteFx.Direction = facing;
        }
    }

    /// <summary>
    /// Spawns the reload effect at the owner's centre and, unless alreadyReloaded is true, plays
    /// the reload sound.
    /// </summary>
    [ClientRpc]
    private void RpcReload(bool alreadyReloaded)
    {
        if ((bool)Networkowner)
        {
            if ((bool)Networkowner.unitAvatar && (bool)Networkowner.unitAvatar.TopdownActor && (bool)reloadFx)
            {
                SpriteFx.Pool.Spawn(reloadFx, Networkowner.unitAvatar.TopdownActor.Position_Center);
            }
            if (!alreadyReloaded && !reloadSound.IsNull)
            {
                RuntimeManager.PlayOneShot(reloadSound, Networkowner.transform.position);
            }
        }
    }

    [ClientRpc]
    private void RpcReloadComplete()
    {
        if (!reloadCompleteSound.IsNull && (bool)Networkowner)
        {
            RuntimeManager.PlayOneShot(reloadCompleteSound, Networkowner.transform.position);
        }
    }

    [ClientRpc]
    private void RpcFastReload()
    {
        if (!fastReloadSound.IsNull && (bool)Networkowner)
        {
            RuntimeManager.PlayOneShot(fastReloadSound, Networkowner.transform.position);
        }
        if ((bool)fastReloadFx)
        {
            SpriteFx.Pool.Spawn(fastReloadFx, Networkowner.transform.position);
        }
    }

    /// <summary>
    /// The CrossbowAttack message arms the trigger that moves the crossbow animator into FIRE or
    /// TRANSFORMED_FIRE.
    /// </summary>
    protected override void OnClientsideReceivedMessage(string message)
    {
        if (message == "CrossbowAttack")
        {
            attackAnimationTrigger.SetValue(true);
        }
    }

    /// <summary>
    /// These hooks forward synced magazine changes to the reload bar on clients.
    /// </summary>
    private void HookMagazineCapacity(int oldValue, int newValue)
    {
        if ((bool)reloadBar)
        {
            reloadBar.SetMagazineCapacity(newValue);
        }
    }

    private void HookMagazineCount(int oldValue, int newValue)
    {
        if ((bool)reloadBar)
        {
            reloadBar.SetMagazineCount(newValue);
        }
    }

    private void HookAmmoInCurrentMagazine(int oldValue, int newValue)
    {
        if ((bool)reloadBar)
        {
            reloadBar.SetAmmoInCurrentMagazine(newValue);
        }
    }

    /// <summary>
    /// Passes the current progress ratio along with the flag, so the bar starts or stops at the
    /// right fill.
    /// </summary>
    private void HookReloading(bool oldValue, bool newValue)
    {
        if ((bool)reloadBar)
        {
            reloadBar.SetReloading(newValue, reloadTimer / reloadTime);
        }
    }

    protected override void OnCreateDashAttackServerside(int idx, Vector3 position, Vector3 aimedDelta)
    {
        base.OnCreateDashAttackServerside(idx, position, aimedDelta);
    }
}
