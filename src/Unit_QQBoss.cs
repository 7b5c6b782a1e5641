/*
 * A networked boss avatar whose server side runs attack patterns, and whose clients replay them as
 * animation, sound, camera zoom and effects. The server picks a pattern by setting `currentAction`
 * and the SyncVars that go with it. Update then advances that pattern's timers, deals fox-attack
 * damage and ends the power-crystal countdown. Clients read the same SyncVars to play looping
 * sounds, zoom the camera and light progress markers, and the FSM table in
 * `SetAnimationTransition` turns hook-set triggers and state flags into animation states.
 * `CancelCurrentAction`, `SetDeadlyState`, `OnStopServer` and `OnDestroy` each tear down running
 * patterns, each to a different extent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using Mirror;
using FMODUnity;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit {
    /// <summary>
    /// Drives the opening: while false the animator moves from IDLE to OPENING_HIDE, and it moves
    /// on to OPENING_SHOW once this turns true.
    /// </summary>
    [SyncVar] public bool isAppeared;

    /// <summary>
    /// Read in Update together with `windmillBulletHellActivatedServer`; the windmill push runs
    /// only when both are true on this instance.
    /// </summary>
    bool hardPatternActivatedClientside;

    public bool HardPatternActivated { get; set; }

    /// <summary>
    /// Server-owned pattern slot. `SatelliteAttack` starts only while this is None, and each
    /// pattern resets it to None when it ends or is cancelled.
    /// </summary>
    [SyncVar(hook = nameof(HookCurrentAction))]
    public EAnimation currentAction = EAnimation.None;

    [Header("Zoom Out")]
    [SyncVar] public bool zoomOut;
    private bool zoomOutClientside;

    [Header("Opening")] 
    public GameObject openingShoutPrefab;
    public Transform openingShoutPoint;
    public QQBossOpeningRabbit openingRabbitPrefab;
    public QQBossOpeningTile openingTilePrefab;
    public GameObject opeingPillarFxPrefab;
    /// <summary>
    /// When true, the SHOUT and SHOUT_LOOP states jump straight to SHOUT_END without waiting for
    /// the shout-end trigger.
    /// </summary>
    bool isOpeningSkipped;
    private SpriteRenderer openingShoutInstance;
    private QQBossOpeningRabbit openingRabbitInstance;
    private QQBossOpeningTile openingTileInstance;
    private GameObject opeingPillarFxInstance;
    ShakeCamera openingShoutShake;
    private Coroutine opeingShoutFxCoroutine;

    /// <summary>
    /// SyncVar hook for `mouseOrbStack`: it passes only the new value to `OnMouseOrbStackChanged`
    /// and does nothing when no listener is subscribed.
    /// </summary>
    void HookMouseOrbStackChanged(int oldValue, int newValue) {
        OnMouseOrbStackChanged?.Invoke(newValue);
    }
    
    [Header("Dramatic Die")]
    int dramaticDieLionFxState;

    [Header("Melee Attack")]
    
    public NewWeaponFireData meleeAttackFireData;
    public NewWeaponFireData secondMeleeAttackFireData;

    [Header("Satellite Attack")] public GameObject satellitePrefab;

    public GameObject satelliteFxPrefab;

    public UnitAvatar satelliteTarget;

    [Header("Windmill Bullet Hell")] public GameObject windmillBulletHellPrefab;

    public Transform windmillBulletHellSpawnPoint;

    /// <summary>
    /// Set true by server Update once the windmill start timer elapses, and set false when the
    /// rotation scenario runs out, which also stops the client-side push and fire sound.
    /// </summary>
    [SyncVar(hook = nameof(HookWindmillBulletHellActivatedServer))]
    public bool windmillBulletHellActivatedServer;

    /// <summary>
    /// Value 1 moves the animator into WINDMILL_BULLET_HELL; any other value lets the loop go to
    /// its END state. `OnRpcCancelCurrentAction` resets it to 0.
    /// </summary>
    int windmillBulletHellStateInClient;

    /// <summary>
    /// Next step in `windmillBulletHellRotationScenario`; reaching the array length ends the
    /// pattern.
    /// </summary>
    int windmillBulletHellRotationIndex;

    /// <summary>
    /// Running sum of the scenario steps, each multiplied by `windmillBulletHellVelocityDirection`.
    /// </summary>
    float windmillBulletHellRotationAngle;

    public GameObject windmillBulletHellLoopPrefab;
    AnimatorLoopLifecycle windmillBulletHellLoopInstance;

    public StudioEventEmitter windmillBulletHellFireEvent;
    /// <summary>
    /// Tracks whether the fire sound was started, so Play and Stop each run only on a change of
    /// `windmillBulletHellActivatedServer`.
    /// </summary>
    bool isWindmillBulletHellFireSoundPlaying;

    Coroutine perimeterBulletCoroutine;

    [Tooltip("1x1 다이아몬드 셀 폭발 FX. 폭발 시 블록의 각 셀마다 하나씩 스폰된다. (QTempleTileExplosionFx)")]
    public GameObject diamondExplosionFxPrefab;

    [Tooltip("폭발 순간 십자 중심에서 원샷으로 재생할 사운드")]
    public EventReference diamondExplosionSoundEvent;

    [Header("Blink")] 
    [SyncVar(hook = nameof(HookBlinkState))]
    public int blinkHideStateServer;

    public NewWeaponFireData blinkAttackShowFireData;

    public NewWeaponFireData blinkAttackHideFireData;

    bool isBlinkInvulnerable;
    
    public GameObject bossAreaCrackBelowPrefab;
    QQBossAreaCrack bossAreaCrackBelowInstance;

    public bool isBlinkDramaticDie;

    [Header("Fox Attack")]
    [SyncVar] public bool createFoxAttack;

    bool isFoxAttackInvulnerable;

    public Transform foxAttackPoint;
    public GameObject foxAttackLoopFxPrefab;
    AnimatorLoopLifecycle foxAttackLoopFxInstance;
    Coroutine foxAttackCoroutine;
    Coroutine foxAttackTileCrackCoroutine;
    Coroutine foxAttackEndCoroutine;
    
    /// <summary>
    /// Passed by ref to `DisablePatternStunImmunity` in every teardown path, which lets that call
    /// see and update whether immunity is on.
    /// </summary>
    bool foxAttackStunImmunityApplied;
    [SyncVar(hook = nameof(HookFoxAttackSafePositionObjectSpawned))]
    public bool isFoxAttackSafePositionObjectSpawned;
    
    public GameObject foxAttackSafePositionObjectPrefab;
    GameObject foxAttackSafePositionObjectInstance;
    public QQBossFoxAttackSafeZone foxAttackSafeZonePrefab;
    QQBossFoxAttackSafeZone foxAttackSafeZoneInstance;

    [Header("Line Ground Area Attack")]
    [SyncVar] public bool isLineGroundAreaAttackActivated;
    
    public GameObject lineGroundAreaAttackAttackFxPrefab;
    Coroutine lineGroundAreaAttackCoroutine;
    int lineGroundAreaAttackIndexCounter;
    public QQBossLineAttackHead lineGroundAreaAttackHeadPrefab;

    [Header("Power Crystal")] 
    [SyncVar(hook = nameof(HookPowerCrystalActivated))]
    public int powerCrystalState;

    public GameObject powerCrystalPrefab;

    /// <summary>
    /// Synced so clients can compute spear progress from the same elapsed time that the server uses
    /// to decide failure.
    /// </summary>
    [SyncVar] public float powerCrystalExplosionTimer;

    public const float PowerCrystalSuccessAttackWarningTime = 0.5f;
    public Bullet powerCrystalSuccessAttackBulletPrefab;

    public Transform crystalLionPoint;
    public GameObject crystalLionPrefab;
    QQBossCrystalLion crystalLionInstance;
    Coroutine crystalLionCoroutine;
    int crystalLionDamageReductionBonus;
    bool crystalLionStunImmunityApplied;

    public Animator2D_Basic crystalLionLockFxAnimator;
    public Animator2D_Basic crystalLionLockFxAnimator_Back;

    Coroutine powerCrystalSuccessAttackCoroutine;
    /// <summary>
    /// Shares the lion lock FX with `dramaticDieLionFxState`; see the FSM built in Start.
    /// </summary>
    int powerCrystalFailState;

    [Header("Mouse Orb")]
    public GameObject mouseOrbPrefab;
    [SyncVar(hook = nameof(HookMouseOrbStackChanged))]
    public int mouseOrbStack;
    public Action<int> OnMouseOrbStackChanged;
    QQBossMouseOrb mouseOrbInstance;

    [Header("Mouse Slash")]
    public GameObject mouseSlashPrefab;
    public Transform mouseSlashPoint;
    QQBossMouseSlash mouseSlashInstance;
    Coroutine mouseSlashAttackClientCoroutine;

    [Header("Power CrystalSpear Progress")]
    public GameObject powerCrystalSpearProgressPrefab;
    Coroutine powerCrystalSpearProgressCoroutine;

    [Header("Tile Crack")]
    public GameObject tileCrackPrefab;

    const float meleeAttackWarningRadius = 8f;
    const float meleeAttackWarningMouthDeg = 120f;

    [Header("Tentacle Summon")]
    public Unit_QQBossTentacle tentaclePrefab;

    int summonedTentacleCount;
    public EventReference qqBossTentacleSummonEvent;

    /// <summary>
    /// Both conditions must hold; the crack check runs only while fewer than `maxTentacleCount`
    /// tentacles are summoned.
    /// </summary>
    public bool CanSummonTentacle =>
        summonedTentacleCount < maxTentacleCount && HasTentacleSummonCandidateCrack();

    BossEnvironment_QQBoss bossEnvironmentOnServer;
    
    int receivedDamageIncreaseTotal;
    Coroutine receivedDamageIncreaseCoroutine;

    /// <summary>
    /// `environment` must not be null, because its seal circle is initialized with this boss right
    /// after it is stored.
    /// </summary>
    public void SetBossEnvironmentServer(BossEnvironment_QQBoss environment) {
        bossEnvironmentOnServer = environment;
        
        environment.sealCircle.Initialize(this);
    }

    public BossEnvironment_QQBoss BossEnvironmentOnServer => bossEnvironmentOnServer;

    public bool HasActiveMouseOrb => mouseOrbInstance != null;

    /// <summary>
    /// Blocks a new mouse orb while one exists, during the fox-attack or power-crystal actions, or
    /// while a crystal lion is alive.
    /// </summary>
    public bool IsMouseOrbSpawnBlocked =>
        HasActiveMouseOrb
        || currentAction == EAnimation.FoxAttack
        || currentAction == EAnimation.PowerCrystal
        || crystalLionInstance != null;

    protected override void OnDrawGizmos() {
        base.OnDrawGizmos();

        DrawMouseOrbGizmos();
        DrawSealLightChainGizmos();
        DrawWindmillBulletHellPushGizmos();
        DrawPowerCrystalSuccessAttackGizmos();
    }

    /// <summary>
    /// Builds one lock-FX state machine and gives the same transition list to the front and back
    /// animators, only when both are assigned. It goes IDLE to START when either fail or
    /// dramatic-die state is 1, START to CYCLE at once, CYCLE to END when both are 0, and END back
    /// to IDLE.
    /// </summary>
    protected override void Start() {
        base.Start();

        if (crystalLionLockFxAnimator && crystalLionLockFxAnimator_Back) {
            List<FSMTransitionMetadata> metadata = new List<FSMTransitionMetadata>() {
                new FSMTransitionMetadata("IDLE", "START", new FSMTransitionCriteria(() => {
                    return powerCrystalFailState == 1 || dramaticDieLionFxState == 1;
                }), false),
                new FSMTransitionMetadata("START", "CYCLE", new FSMTransitionCriteria(() => {
                    return true;
                })),
                new FSMTransitionMetadata("CYCLE", "END", new FSMTransitionCriteria(() => {
                    return powerCrystalFailState == 0 && dramaticDieLionFxState == 0;
                }), false),
                new FSMTransitionMetadata("END", "IDLE", new FSMTransitionCriteria(() => {
                    return true;
                })),
            };

            crystalLionLockFxAnimator.SetTransition(metadata);
            crystalLionLockFxAnimator_Back.SetTransition(metadata);
        }
    }

    protected override void Update() {
        base.Update();

        if (windmillBulletHellActivatedServer && hardPatternActivatedClientside) {
            // Runs on every instance and pushes only the bodies this instance has authority over,
            // each away from the boss. For example, a body 3 right and 4 up gets direction (0.6,
            // 0.8) times `windmillBulletHellPushForce`. The boss's own body is skipped.
            int bodyCount = TopdownSpatialHash.CircleCastNonAlloc(transform.position, windmillBulletHellPushRadius, rigidbodies);
            for (int i = 0; i < bodyCount; i++) {
                if (rigidbodies[i] != TopdownRigidbody && rigidbodies[i].authority) {
                    Vector3 dir = rigidbodies[i].transform.position - transform.position;
                    rigidbodies[i].SetExternalForce(dir.normalized * windmillBulletHellPushForce, false);
                }
            }
        }

        if (isServer) {
            // The windmill fire phase begins only when the action is WindmillBulletHell, it is not
            // yet active, and the start timer fires on this frame.
            if (currentAction == EAnimation.WindmillBulletHell && !windmillBulletHellActivatedServer && windmillBulletHellStartTimer.Update(Time.deltaTime)) {
                windmillBulletHellActivatedServer = true;
            }
            
            if (windmillBulletHellActivatedServer) {
                // On each timer tick the angle advances by one scenario step and a volley spawns.
                // With steps {30, 45} and direction -1, the angle goes -30 then -75. After the
                // second tick the index equals the length, so the pattern ends, the action clears
                // and the perimeter bullet gimmick starts.
                if (windmillBulletHellTimer.Update(Time.deltaTime)) {
                    windmillBulletHellRotationAngle += windmillBulletHellRotationScenario[windmillBulletHellRotationIndex] * windmillBulletHellVelocityDirection;
                    windmillBulletHellRotationIndex += 1;

                    CreateWindmillBulletHellServer();
                    
                    if (windmillBulletHellRotationIndex >= windmillBulletHellRotationScenario.Length && isServer) {
                        windmillBulletHellActivatedServer = false;
                        
                        currentAction = EAnimation.None;
                        StartPerimeterBulletGimmick();
                    }
                }
            }
            
            if (createFoxAttack) {
                if (foxAttackFxTimer.Update(Time.deltaTime)) {
                    if (bossEnvironmentOnServer && bossEnvironmentOnServer.foxAttackCollider) {
                        // Overlaps the environment's fox-attack collider into the shared 20-slot
                        // static buffer, on the layer mask given as
                        // `CombatManager.Topdown1FLayerMask`.
                        int hitCount = BratavexPhysics2D.Overlap(bossEnvironmentOnServer.foxAttackCollider, cachedColliders, CombatManager.Topdown1FLayerMask);
                        for (int i = 0; i < hitCount; i++) {
                            if (cachedColliders[i] && cachedColliders[i].TryGetComponent(out Hitbox hitbox)) {
                                var _behaviour = hitbox.GetCombatBehaviour(0);
                                if (_behaviour) {
                                    // Dead units and the boss itself are never hit by its own fox
                                    // attack.
                                    if (_behaviour is UnitAvatar _unitAvatar && (_unitAvatar.IsDead || _unitAvatar == this)) {
                                        continue;
                                    }
                                    
                                    Collider2D _collider = cachedColliders[i];
                                    // The squared distance is compared with the squared radius.
                                    // With radius 3, a collider 2.5 away gives 6.25 < 9 and is
                                    // protected. Once added, a behaviour stays immune for the rest
                                    // of the attack even if it leaves the circle, until
                                    // `SetDeadlyState` clears the set.
                                    if ((_collider.transform.position - foxAttackSafePosition).sqrMagnitude < foxAttackSafeRadius * foxAttackSafeRadius) {
                                        foxAttackProtectedSet.Add(_behaviour);
                                    } else if (!foxAttackProtectedSet.Contains(_behaviour)) {
                                        Vector2 hitPoint = _collider.ClosestPoint(bossEnvironmentOnServer.foxAttackCollider.transform.position);
                                        Vector2 knockbackDir = ((Vector2)_behaviour.transform.position - (Vector2)transform.position).normalized;
                                        // Deals half of the standard damage, with knockback
                                        // pointing from the boss centre to the victim and the hit
                                        // point taken on the collider nearest the attack collider.
                                        var damage = DamageInstance.GetDamage(this, "FoxAttack", hitPoint, GetHostileFactionLayers(), RequestStandardDamage() * 0.5f, EDamageType.Projectile, EDamageFromType.DirectAttack, knockbackDir, 0, 0f);
                                        _behaviour.ApplyDamage(damage);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            if (currentAction == EAnimation.PowerCrystal) {
                if (powerCrystalState == 1) {
                    // 크리스탈이 다 파괴되었는지?
                    int aliveCrystalCount = 0;
                    foreach (var it in powerCrystalList) {
                        if (it && it.IsDead == false) {
                            aliveCrystalCount += 1;
                        }
                    }
                    
                    // Killing every crystal before the timer runs out ends the pattern in state 3
                    // and removes the lion's damage reduction.
                    if (aliveCrystalCount == 0) {
                        DisableCrystalLionDamageReduction();
                        powerCrystalState = 3;
                    } else {
                        powerCrystalExplosionTimer = powerCrystalExplosionTimer + Time.deltaTime;

                        // The time limit is 25% longer while HP is above half. A base of 10 gives
                        // 12.5 above 50% HP and 10 at or below it. Clients use the same formula
                        // for spear progress.
                        float _crystalExplosionTime = powerCrystalExplosionTime + powerCrystalExplosionTime * (HpRatio > 0.5f ? 0.25f : 0f);
                        if (powerCrystalExplosionTimer >= _crystalExplosionTime) {
                            // 수정구폭발 실패 - 폭발하기 직전
                            powerCrystalExplosionTimer = 0f;
                            DisableCrystalLionDamageReduction();
                            powerCrystalState = 2;

                            foreach (var it in powerCrystalList) {
                                if (it) {
                                    it.DestroySelf();
                                }
                            }
                            
                            powerCrystalList.Clear();
                        }
                    }
                }
            }

            // The seal logic advances every server frame, whatever action is running.
            UpdateSealServer(Time.deltaTime);
        }

        if (isClient) {
            if (windmillBulletHellActivatedServer) {
                if (isWindmillBulletHellFireSoundPlaying == false) {
                    isWindmillBulletHellFireSoundPlaying = true;
                    if (windmillBulletHellFireEvent) {
                        windmillBulletHellFireEvent.Play();
                    }
                }
            } else {
                if (isWindmillBulletHellFireSoundPlaying == true) {
                    isWindmillBulletHellFireSoundPlaying = false;
                    if (windmillBulletHellFireEvent) {
                        windmillBulletHellFireEvent.Stop();
                    }
                }
            }

            if (zoomOut) {
                if (zoomOutClientside == false) {
                    zoomOutClientside = true;

                    if (GameCamera.Instance != null) {
                        // Zooms to 7 over 2 on the rising edge; the falling edge resets the zoom
                        // over 0.3.
                        GameCamera.Instance.targetTracker.SetZoom(7f, 2f);
                    }
                }
            } else {
                if (zoomOutClientside) {
                    zoomOutClientside = false;
                    if (GameCamera.Instance != null) {
                        GameCamera.Instance.targetTracker.ResetZoom(0.3f);
                    }
                }
            }

            if (foxAttackSafePositionObjectInstance) {
                // The safe-position marker follows `foxAttackSafePosition` every frame, so it
                // tracks the same point the server uses for protection.
                foxAttackSafePositionObjectInstance.transform.position = foxAttackSafePosition;
            }

            if (currentAction == EAnimation.PowerCrystal) {
                if (powerCrystalState == 1) {
                    float _crystalExplosionTime = powerCrystalExplosionTime + powerCrystalExplosionTime * (HpRatio > 0.5f ? 0.25f : 0f);
                    // Lights spears in proportion to elapsed time, at most one per frame, so a
                    // late client catches up over several frames. With a limit of 12.5, timer 5
                    // and 5 spears, the result is (int)(0.4 × 5) = 2, so the index advances by one
                    // if it is below 2.
                    int spearsToLight = (int)((powerCrystalExplosionTimer / _crystalExplosionTime) * powerCrystalSpearProgressList.Count);
                    
                    if (spearsToLight > lastActivatedSpearProgressIndex) {
                        lastActivatedSpearProgressIndex += 1;
                        if (lastActivatedSpearProgressIndex < powerCrystalSpearProgressList.Count) {
                            powerCrystalSpearProgressList[lastActivatedSpearProgressIndex].LightUp();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each pattern leaves IDLE on its own trigger or state flag. Start and end states whose
    /// criteria always return true chain straight through, and every chain here returns to IDLE
    /// except the dramatic-die one, which stops at DRAMATIC_DIE_HIDE.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition() {
        return new List<FSMTransitionMetadata>() {
            new FSMTransitionMetadata("IDLE", "OPENING_HIDE", new FSMTransitionCriteria(() => {
                return !isAppeared;
            }), false),
            new FSMTransitionMetadata ("OPENING_HIDE", "OPENING_SHOW", new FSMTransitionCriteria(() => {
                return isAppeared;
            }), true),
            new FSMTransitionMetadata("OPENING_SHOW", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),


            new FSMTransitionMetadata("IDLE", "DRAMATIC_DIE_LOCKED", new FSMTransitionCriteria(() => {
                // Dramatic-die sequence: a locked pose, then a damaged pose that loops, then a
                // hide state. Each step waits on its own trigger.
                return dramaticDieLockedTrigger.IsTriggered();
            }), false),
            
            new FSMTransitionMetadata("DRAMATIC_DIE_LOCKED", "DRAMATIC_DIE_DAMAGED", new FSMTransitionCriteria(() => {
                return dramaticDieDamagedTrigger.IsTriggered();
            }), false),
            
            new FSMTransitionMetadata("DRAMATIC_DIE_DAMAGED", "DRAMATIC_DIE_DAMAGED_LOOP", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            
            new FSMTransitionMetadata("DRAMATIC_DIE_DAMAGED_LOOP", "DRAMATIC_DIE_HIDE", new FSMTransitionCriteria(() => {
                return dramaticDieHideTrigger.IsTriggered();
            }), false),
            
            new FSMTransitionMetadata("IDLE", "SHOUT", new FSMTransitionCriteria(() => {
                return openingShoutTrigger.IsTriggered();
            }), false),
            new FSMTransitionMetadata("SHOUT", "SHOUT_LOOP", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("SHOUT_LOOP", "SHOUT_END", new FSMTransitionCriteria(() => {
                return openingShoutEndTrigger.IsTriggered();
            }), false),
            new FSMTransitionMetadata("SHOUT_END", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("SHOUT", "SHOUT_END", new FSMTransitionCriteria(() => {
                return isOpeningSkipped;
            }), false),
            new FSMTransitionMetadata("SHOUT_LOOP", "SHOUT_END", new FSMTransitionCriteria(() => {
                return isOpeningSkipped;
            }), false),
            new FSMTransitionMetadata("IDLE", "SATELLITE_ATTACK", new FSMTransitionCriteria(satelliteAttackAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("SATELLITE_ATTACK", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            
            new FSMTransitionMetadata("IDLE", "WINDMILL_BULLET_HELL", new FSMTransitionCriteria(() => {
                return windmillBulletHellStateInClient == 1;
            }), false),
            new FSMTransitionMetadata("WINDMILL_BULLET_HELL", "WINDMILL_BULLET_HELL_LOOP", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("WINDMILL_BULLET_HELL_LOOP", "WINDMILL_BULLET_HELL_END", new FSMTransitionCriteria(() => {
                return windmillBulletHellStateInClient != 1;
            }), false),
            new FSMTransitionMetadata("WINDMILL_BULLET_HELL_END", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            
            new FSMTransitionMetadata("IDLE", "BLINK_HIDE", new FSMTransitionCriteria(blinkHideAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("BLINK_HIDE", "BLINK_SHOW", new FSMTransitionCriteria(blinkShowAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("BLINK_SHOW", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),

            new FSMTransitionMetadata("IDLE", "FOX_ATTACK", new FSMTransitionCriteria(foxAttackAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("FOX_ATTACK", "FOX_ATTACK_LOOP", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("FOX_ATTACK_LOOP", "FOX_ATTACK_END", new FSMTransitionCriteria(foxAttackEndAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("FOX_ATTACK_END", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),

            new FSMTransitionMetadata("IDLE", "POWER_CRYSTAL_START", new FSMTransitionCriteria(powerCrystalAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("POWER_CRYSTAL_START", "POWER_CRYSTAL_LOOP", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("POWER_CRYSTAL_LOOP", "POWER_CRYSTAL_SUCCESS", new FSMTransitionCriteria(powerCrystalSuccessAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("POWER_CRYSTAL_LOOP", "POWER_CRYSTAL_FAIL", new FSMTransitionCriteria(powerCrystalFailAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("POWER_CRYSTAL_SUCCESS", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            new FSMTransitionMetadata("POWER_CRYSTAL_FAIL", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
            
            new FSMTransitionMetadata("IDLE", "MELEE_ATTACK", new FSMTransitionCriteria(meleeAttackAnimationTrigger.IsTriggered), false),
            new FSMTransitionMetadata("MELEE_ATTACK", "IDLE", new FSMTransitionCriteria(() => {
                return true;
            }), true),
        };
    }

    /// <summary>
    /// Stops satellites without the flag used on shutdown, ends and clears the windmill volleys and
    /// spear progress, and frees the action slot, the satellite target and the zoom.
    /// </summary>
    public override void CancelCurrentAction() {
        base.CancelCurrentAction();
        
        EndSatellites(false);
        
        EndWindmillBulletHell();
        ClearWindmillBulletHells();
        
        ClearPowerCrystalSpearProgress();

        satelliteTarget = null;
        currentAction = EAnimation.None;
        zoomOut = false;
    }

    /// <summary>
    /// Client side of a cancel: clears the pending animation triggers and puts the windmill state
    /// back to 0, so the FSM leaves the windmill loop and its loop FX ends.
    /// </summary>
    protected override void OnRpcCancelCurrentAction() {
        base.OnRpcCancelCurrentAction();

        satelliteAttackAnimationTrigger.SetValue(false);
        blinkHideAnimationTrigger.SetValue(false);
        blinkShowAnimationTrigger.SetValue(false);
        meleeAttackAnimationTrigger.SetValue(false);

        windmillBulletHellStateInClient = 0;

        ClearPowerCrystalSpearProgress();

        EndWindmillBulletHellLoop();
    }

    /// <summary>
    /// Stops every running pattern: invulnerabilities, stun immunities, fox-attack coroutines,
    /// volleys, perimeter bullets, diamond explosions, line attacks, crystals, mouse orb, tentacles
    /// and tile cracks. It then tells clients through `RpcSetDeadlyState`.
    /// </summary>
    [Server]
    public void SetDeadlyState() {
        StopBlinkInvulnerable();

        // Invulnerability is removed only if the fox attack applied it, so other sources are left
        // alone.
        if (isFoxAttackInvulnerable) {
            StopInvulnerable();

            isFoxAttackInvulnerable = false;
        }

        DisablePatternStunImmunity(ref foxAttackStunImmunityApplied);

        isFoxAttackSafePositionObjectSpawned = false;

        createFoxAttack = false;
        foxAttackProtectedSet.Clear();

        zoomOut = false;

        EndWindmillBulletHell();
        ClearWindmillBulletHells();

        StopPerimeterBulletGimmick(true);

        StopDiamondExplosions();

        StopLineGroundAreaAttack();

        StopReceivedDamageIncrease();

        if (foxAttackCoroutine != null) {
            StopCoroutine(foxAttackCoroutine);
            foxAttackCoroutine = null;
        }

        if (foxAttackTileCrackCoroutine != null) {
            StopCoroutine(foxAttackTileCrackCoroutine);
            foxAttackTileCrackCoroutine = null;
        }

        StopPowerCrystalSuccessAttack();

        ClearPowerCrystalSpearProgress();

        ClearPowerCrystals();
        ClearMouseOrbPattern();
        
        DisableCrystalLionDamageReduction();
        DisablePatternStunImmunity(ref crystalLionStunImmunityApplied);

        if (crystalLionCoroutine != null) {
            StopCoroutine(crystalLionCoroutine);
            crystalLionCoroutine = null;
        }

        powerCrystalState = 0;
        powerCrystalFailState = 0;

        KillSummonedTentacles(false, true);
        ClearTileCracks(false);

        // Only these three actions are reset here; other actions keep their value.
        if (currentAction == EAnimation.SatelliteAttack || currentAction == EAnimation.FoxAttack || currentAction == EAnimation.PowerCrystal) {
            currentAction = EAnimation.None;
        }

        RpcSetDeadlyState();
    }

    [ClientRpc]
    void RpcSetDeadlyState() {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendRPCInternal("System.Void Unit_QQBoss::RpcSetDeadlyState()", -766287218, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    public override void OnStartServer() {
        base.OnStartServer();
    }

    /// <summary>
    /// Server cleanup runs before `base.OnStopServer`, with `EndSatellites(true)` and
    /// `ClearBossAreaCrackBelow(true)` instead of the false used by `Die`.
    /// </summary>
    public override void OnStopServer() {
        StopBlinkInvulnerable();
        DisablePatternStunImmunity(ref foxAttackStunImmunityApplied);
        DisablePatternStunImmunity(ref crystalLionStunImmunityApplied);

        KillSummonedTentacles();
        ClearTileCracks();

        EndSatellites(true);
        
        ClearBossAreaCrackBelow(true);
        ClearMouseOrbPattern();

        StopPerimeterBulletGimmick(true);

        StopDiamondExplosions();

        StopReceivedDamageIncrease();
        
        base.OnStopServer();
    }

    public override void OnStopClient() {
        base.OnStopClient();

        if (openingRabbitInstance) {
            Destroy(openingRabbitInstance.gameObject);
            openingRabbitInstance = null;
        }
    }

    /// <summary>
    /// Server-owned objects are cleaned up only on the server. The camera dual target and the seal
    /// light chains are reset on every instance, because they are local visuals.
    /// </summary>
    protected override void OnDestroy() {
        if (isServer) {
            StopBlinkInvulnerable();
            DisablePatternStunImmunity(ref foxAttackStunImmunityApplied);
            DisablePatternStunImmunity(ref crystalLionStunImmunityApplied);

            KillSummonedTentacles();
            ClearTileCracks();

            EndSatellites(true);
            ClearBossAreaCrackBelow(true);
            ClearMouseOrbPattern();

            StopPerimeterBulletGimmick(true);

            StopDiamondExplosions();
        }

        if (GameCamera.Instance != null) {
            GameCamera.Instance.targetTracker.ResetDualTarget();
        }

        AllClearSealLightChain();
        base.OnDestroy();
    }

    [Server]
    public override void Die(int hitLevel, DamageInstance diedFrom) {
        base.Die(hitLevel, diedFrom);

        ClearBossAreaCrackBelow(false);
    }

    const float lineAttackWaitTime = 1f;

    /// <summary>
    /// Static buffers are shared by every instance of this class.
    /// </summary>
    static Collider2D[] cachedColliders = new Collider2D[20];
    static Collider2D[] cachedLineAttackColliders = new Collider2D[10];

    const int lineAttackFxCount = 20;

    float sealGauge;
    float sealDecayElapsed;
    bool sealStarted;

    [SyncVar(hook = nameof(HookSealStageStack))]
    public int sealStageStack;

    [Header("Seal Light Chain")]
    public EventReference sealLightChainCreateSoundEvent;
    public EventReference sealLightChainCreateImmediateSoundEvent;
    public Transform sealLightChainPoint;

    [Server]
    public void SatelliteAttack(UnitAvatar target) {
        if (currentAction != EAnimation.None) return;

        satelliteTarget = target;
        currentAction = EAnimation.SatelliteAttack;
    }

    [AnimatorEvent]
    public void CreateSatelliteFx() {
        if (isClient) {
            if (satelliteFxPrefab) {
                SpriteFx.Pool.Spawn(satelliteFxPrefab, transform.position);
            }
        }
    }

    [AnimatorEvent]
    public void CreateSatellite() {
        if (isServer == false) return;

        var _instance = UnityEngine.Object.Instantiate(satellitePrefab, transform.position + (Vector3)UnityEngine.Random.insideUnitCircle.normalized * 3f, Quaternion.identity, transform.parent);
        NetworkServer.Spawn(_instance);
        var _satellite = _instance.GetComponent<QQBossSatellite>();
        _satellite.Initialize(this, satelliteTarget, RequestStandardDamage() * 0.5f);
        satelliteList.Add(_satellite);
    }

    [AnimatorEvent]
    public void EndSatelliteAnimation() {
        if (isServer) {
            currentAction = EAnimation.None;
            satelliteTarget = null;
        }
    }
}
