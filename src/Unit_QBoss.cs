using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_QBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Scratch buffer shared by every instance; AttackOutArea passes it to the overlap query and
    /// reads only the first hitCount entries, so it holds 20 results at most.
    /// </summary>
    private static Collider2D[] colliders = new Collider2D[20];

    /// <summary>
    /// Acts as the one action lock: MeleeAttack, CrackMeleeAttack, StompAttack, RootExplosion and
    /// GeometryProjectile each return early unless it is None. Each matching End animator event,
    /// the end of GeometryProjectileCoroutine, or CancelCurrentAction sets it back to None.
    /// </summary>
    [SyncVar]
    public EAnimation currentAction = EAnimation.None;

    public EAnimation NetworkcurrentAction
    {
        get => currentAction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentAction, 70368744177664uL, null);
    }

    /// <summary>
    /// Names the skill that currently holds currentAction; None means a new skill may start.
    /// </summary>
    public enum EAnimation
    {
        None,
        MeleeAttack,
        Stomp,
        CrackMeleeAttack,
        RootExplosion,
        GeometryProjectile,
    }

    [Header("Q Boss")]
    public Transform bodyOffset;

    #region Skill_Melee
    [Header("Melee Attack")]
    public NewWeaponFireData meleeAttackFirstFireData;
    public NewWeaponFireData meleeAttackSecondFireData;
    /// <summary>
    /// Each Trigger is set to true by a ClientRpc and read by one FSM transition through
    /// IsTriggered; OnRpcCancelCurrentAction sets them all back to false.
    /// </summary>
    Trigger meleeAttackAnimationTrigger = new Trigger();
    Trigger meleeAttackDoubleAnimationTrigger = new Trigger();
    /// <summary>
    /// Exists on clients only. Update keeps it on the boss and drops the reference once the pooled
    /// warning reports it is no longer spawned.
    /// </summary>
    UI_AOEWarning meleeAttackWarning;

    [Header("Crack Melee Attack")]
    public NewWeaponFireData crackMeleeAttackFireData;
    /// <summary>
    /// Server-side target remembered from CrackMeleeAttack until Anim_CrackMeleeAttack_End spawns
    /// the cracks around it.
    /// </summary>
    public UnitAvatar crackMeleeAttackTarget;
    Trigger crackMeleeAttackAnimationTrigger = new Trigger();
    /// <summary>
    /// Handle kept so SetDeadlyState can stop a crack wave that is still placing cracks.
    /// </summary>
    Coroutine createCrackCoroutine;

    /// <summary>
    /// Shuffled again for every wave in CreateCracksCoroutine; the cracks of a wave cycle through
    /// the shuffled order by index.
    /// </summary>
    public GameObject[] crackPrefabs = new GameObject[0];
    public int crackCount = 3;
    public float crackMinDistance = 2f;
    /// <summary>
    /// Number of seconds a crack position stays in crackSpawnedList and keeps new cracks at least
    /// crackMinDistance away from it.
    /// </summary>
    public float crackSpawnedMemoryTime = 5f;
    readonly List<CrackSpawnedEntry> crackSpawnedList = new List<CrackSpawnedEntry>();
    /// <summary>
    /// Every crack spawned, kept so SetDeadlyState can ForceEnd them; this list is cleared only
    /// there.
    /// </summary>
    List<QBossCrack> crackList = new List<QBossCrack>();

    /// <summary>
    /// A class rather than a struct so that UpdateCrackSpawnedList can add to the timer in place
    /// through the list indexer.
    /// </summary>
    class CrackSpawnedEntry
    {
        public Vector2 position;
        public float timer;
    }

    [Header("Crack Melee Attack : Out Area")]
    public UI_LizardDemonWarning outAreaAttackWarningPrefab;
    UI_LizardDemonWarning outAreaAttackWarning;
    public GameObject outAreaFxPrefab;
    /// <summary>
    /// With the defaults (1 second total, 0.05 second interval, 5 per tick) the fx coroutine runs
    /// about 20 ticks and tries to place up to about 100 effects.
    /// </summary>
    public float outAreaFxTime = 1f;
    public float outAreaFxInterval = 0.05f;
    public int outAreaFxCountByTick = 5;
    public float outAreaAttackDamageRatio = 1f;
    /// <summary>
    /// Radius around the boss inside which the out-area hit deals no damage and no out-area fx are
    /// placed. The warning circle is drawn from it at diameter times 16, which is 336 for 10.5.
    /// </summary>
    public float outAreaAttackSafeRadius = 10.5f;
    Coroutine outAreaFxCoroutine;
    /// <summary>
    /// Set on the server by CrackMeleeAttack and read on each side by the crack animator events to
    /// decide whether the out-area warning, damage and fx happen.
    /// </summary>
    [SyncVar]
    public bool crackMeleeAttackOutArea = false;
    #endregion

    #region BossZone
    [SyncVar]
    public Vector2 bossZoneBottomLeft = Vector2.zero;

    /// <summary>
    /// Nothing in this class assigns the zone corners, so they stay at zero until set from outside.
    /// RootExplosion placement, Anim_MoveCenter and CreateWipeSignal check bossZoneInitialized
    /// before they use them.
    /// </summary>
    public Vector2 NetworkbossZoneBottomLeft
    {
        get => bossZoneBottomLeft;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref bossZoneBottomLeft, 281474976710656uL, null);
    }

    [SyncVar]
    public Vector2 bossZoneTopRight = Vector2.zero;

    public Vector2 NetworkbossZoneTopRight
    {
        get => bossZoneTopRight;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref bossZoneTopRight, 562949953421312uL, null);
    }

    [SyncVar]
    public bool bossZoneInitialized;

    public bool NetworkbossZoneInitialized
    {
        get => bossZoneInitialized;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref bossZoneInitialized, 1125899906842624uL, null);
    }

    /// <summary>
    /// Chooses the self-destroying wipe fx, makes wipe ticks deal no damage or death, and makes
    /// WipeEnd enable the environment's hard next stage.
    /// </summary>
    [SyncVar]
    public bool heroActive;

    public bool NetworkheroActive
    {
        get => heroActive;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref heroActive, 2251799813685248uL, null);
    }

    #endregion

    #region Skill_FastMove
    /// <summary>
    /// Raised by Anim_FastMove_Request on the server and cleared by Update after FastMoveTime.
    /// Clients read it to emit silhouettes.
    /// </summary>
    [Header("Fast Move")]
    [SyncVar]
    public bool fastMoving = false;

    public bool NetworkfastMoving
    {
        get => fastMoving;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref fastMoving, 4503599627370496uL, null);
    }

    public UnitAvatar fastMoveTarget;
    Vector2 fastMovePosition = Vector2.zero;
    float fastMoveTimer;
    public Timer fastMoveSilhouetteFxTimer = new Timer(0.11f);
    /// <summary>
    /// Each frame the requested move is the remaining offset times FastMoveSpeed times deltaTime,
    /// so the boss closes a share of the gap rather than moving at a fixed speed. If each move is
    /// applied in full, about 1 - e^-1.5, or roughly 78%, of the gap is covered in 0.3 seconds.
    /// </summary>
    public const float FastMoveTime = 0.3f;
    public const float FastMoveSpeed = 5f;
    #endregion

    #region Skill_TreeLaser
    [Header("Tree Laser")]
    public GameObject treeLaserPrefab;
    public Vector2 treeLaserOffset = new Vector2(0f, 0.5f);
    /// <summary>
    /// Every tree laser spawned, kept so SetDeadlyState can ForceDestroy them.
    /// </summary>
    List<QBossTreeLaser> treeLaserList = new List<QBossTreeLaser>();
    #endregion

    #region Skill_Stomp
    /// <summary>
    /// Server-driven stomp state: Jump eases the body up over jumpUpSpeedTimer, JumpingWait hovers
    /// for stompJumpWaitTimer, and Down falls under stompDownGravity toward the landing point until
    /// grounded, which returns it to None.
    /// </summary>
    [Header("Stomp")]
    [SyncVar]
    public EStompJumpPhase stompJumpPhase = EStompJumpPhase.None;

    public EStompJumpPhase NetworkstompJumpPhase
    {
        get => stompJumpPhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref stompJumpPhase, 9007199254740992uL, null);
    }

    /// <summary>
    /// While this is set and the phase is not JumpingWait or Down, Update copies the target's
    /// position into stompDownTargetPosition. The landing point therefore follows the target until
    /// the top of the jump and is then fixed.
    /// </summary>
    [SyncVar]
    public UnitAvatar stompDownTarget;

    public UnitAvatar NetworkstompDownTarget
    {
        get => stompDownTarget;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref stompDownTarget, 18014398509481984uL, null);
    }

    Trigger stompDownAnimationTrigger = new Trigger();
    Trigger stompAnimationTrigger = new Trigger();
    UI_AOEWarning stompWarning;

    [Header("Stomp Up")]
    public float stompJumpUpYPos = 5f;
    /// <summary>
    /// Random point within 1.5 of the boss, chosen by StompAttack, that the body drifts toward
    /// while rising.
    /// </summary>
    Vector2 stompJumpTargetPosition = Vector2.zero;
    /// <summary>
    /// Offset from the boss to the landing point, captured once when the rise ends; Down moves
    /// along it without normalizing.
    /// </summary>
    Vector2 stompJumpTargetDirection = Vector2.zero;
    /// <summary>
    /// Its time and stompJumpWaitTimer's time together give the stomp warning's duration: 0.4 + 0.2
    /// = 0.6 seconds with the defaults.
    /// </summary>
    public Timer jumpUpSpeedTimer = new Timer(0.4f);
    public enum EStompJumpPhase
    {
        None,
        Jump,
        JumpingWait,
        Down,
    }


    [Header("Stomp Jump Wait")]
    public Timer stompJumpWaitTimer = new Timer(0.2f);

    [Header("Stomp Down")]
    public NewWeaponFireData stompDownFireData; 
    public float stompDownGravity = -50f;
    public float stompDownMoveSpeed = 20f;
    /// <summary>
    /// Clients place stompWarning here each frame, so the warning follows the target until the
    /// landing point is fixed.
    /// </summary>
    [SyncVar]
    public Vector2 stompDownTargetPosition = Vector2.zero;

    public Vector2 NetworkstompDownTargetPosition
    {
        get => stompDownTargetPosition;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref stompDownTargetPosition, 36028797018963968uL, null);
    }

    /// <summary>
    /// Ten of these are spawned on landing, spread evenly around the boss.
    /// </summary>
    [Header("Stomp Down Gunpowder")]
    public GameObject stompDownGunpowderPrefab;
    #endregion

    #region Skill_TrueDie
    /// <summary>
    /// Each value from 1 to 5 drives the death sequence through OnTrueDiePhaseChanged. The FSM
    /// enters TRUE_DIE when the value is above 0 and TRUE_DIE2 when it is above 2.
    /// </summary>
    [Header("True Die")]
    [SyncVar(hook = nameof(OnTrueDiePhaseChanged))]
    public int trueDiePhase = 0;

    public int NetworktrueDiePhase
    {
        get => trueDiePhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref trueDiePhase, 72057594037927936uL, OnTrueDiePhaseChanged);
    }

    /// <summary>
    /// changeDarkColor turns on the blink loop in client Update. endLastSay makes the next screen
    /// flash the last one.
    /// </summary>
    bool changeDarkColor = false;
    bool endLastSay = false;
    public GameObject darkBlinkFxPrefab;
    public float darkBlinkStartInterval = 0.5f;
    public float darkBlinkEndInterval = 0.1f;
    /// <summary>
    /// Shrinks from the start to the end interval as screen flashes accumulate. With 0.5, 0.1 and a
    /// maximum of 3, it is about 0.367 after one flash, about 0.233 after two, and 0.1 from the
    /// third on.
    /// </summary>
    float darkBlinkCurrentInterval = 0.5f;
    float darkBlinkTimer;
    public float darkBlinkFxRadius = 0.2f;

    public float darkBlinkScreenEffectInterval = 2f;
    public float darkBlinkScreenEffectTime = 1.5f;
    public float darkBlinkScreenEffectAlpha = 0.7f;
    public int darkBlinkScreenEffectMaxCount = 3;
    float darkBlinkScreenEffectTimer;
    int darkBlinkScreenEffectCount;
    bool darkBlinkScreenEffectEnd;

    public float darkBlinkCameraShakePower = 0.5f;
    public float darkBlinkCameraShakePowerTime = 0.5f;

    public FMODUnity.StudioEventEmitter blinkSound;
    public FMODUnity.StudioEventEmitter lastBlinkSound;
    public FMODUnity.StudioEventEmitter dieScreamSound;

    /// <summary>
    /// The checks are separate ifs rather than else-ifs, so one value can run several blocks. For
    /// example, 4 hides the body, stops the blink loop, disables the rigidbody, removes the shadow,
    /// flashes black and adds the continuous shake. 5 repeats the steps for values of 4 and above
    /// except the shake and sound, and stops the scream. Phase 1 plays groggyStartSound.
    /// </summary>
    void OnTrueDiePhaseChanged(int oldValue, int newValue)
    {
        if (newValue == 1)
        {
            if (groggyStartSound != null)
            {
                groggyStartSound.Play();
            }
        }

        if(newValue >= 2)
        {
            if (TopdownActor.bodyRenderer)
            {
                TopdownActor.bodyRenderer.enabled = false;
            }
        }

        if (newValue == 2)
        {
            if(dieScreamSound != null)
            {
                dieScreamSound.Play();
            }
            changeDarkColor = true;
            darkBlinkTimer = 0f;
            darkBlinkCurrentInterval = darkBlinkStartInterval;

            // Starting the timer at the full interval makes the first screen flash fire on the
            // next client Update instead of one interval later.
            darkBlinkScreenEffectTimer = darkBlinkScreenEffectInterval;
            darkBlinkScreenEffectCount = 0;
        }

        if(newValue == 3)
        {
            endLastSay = true;
        }

        if (newValue >= 4)
        {
            changeDarkColor = false;

            if (this.TopdownRigidbody)
            {
                this.TopdownRigidbody.enabled = false;
            }

            TopdownActor.DestoryShadow();
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0f, 0f, 0f, 1f), 2f, EFlashScreenTImeType.SCALED);

            if(newValue == 4)
            {
                // The shake amplitude is 1.5 × 0.0625 = 0.09375 on each axis.
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(1.5f, 1.5f) * 0.0625f, 1f, 1f)
                    .SetSmoothEnd(3f);

                if (lastBlinkSound != null)
                {
                    lastBlinkSound.Play();
                }
            }
        }

        if(newValue == 5)
        {
            if(dieScreamSound != null)
            {
                dieScreamSound.Stop();
            }
        }
    }

    /// <summary>
    /// Assigned inside the client half of Update behind an isServer check, so only an instance that
    /// is both client and server sets it, once the flash after endLastSay has fired.
    /// </summary>
    public bool ReadyToDie { get; private set; }
    #endregion

    #region Skill_Groggy
    /// <summary>
    /// Drives the groggy chain in the FSM: above 0 enters GROGGY, and each further step (above 1 to
    /// above 5) advances through CHANGEDARK, HIDE, SHOW, WIPEREADY and WIPE. -1 sends any state
    /// back to IDLE.
    /// </summary>
    [Header("Groggy")]
    [SyncVar(hook = nameof(OnGroggyPhaseChanged))]
    public int groggyPhase = 0;

    public FMODUnity.StudioEventEmitter groggyStartSound;

    /// <summary>
    /// Any positive value puts bodyOffset back at the origin; only the first step plays the start
    /// sound.
    /// </summary>
    void OnGroggyPhaseChanged(int oldValue, int newValue)
    {
        if (newValue > 0)
        {
            if (newValue == 1)
            {
                if (groggyStartSound != null)
                {
                    groggyStartSound.Play();
                }
            }

            bodyOffset.localPosition = new Vector3(0f, 0f, 0f);
        }
    }
    #endregion

    #region Skill_Wipe
    UI_AOEWarning_Rectangle wipeSignalWarning;
    public float wipeSignalTime = 1f;
    public GameObject wipeFxPrefab;
    public GameObject wipeFxPrefab_Autodestroy;
    SpriteFx wipeFx;
    public Transform wipeFxPoint;
    /// <summary>
    /// Invoked on the server when the wipe fx is created, just before the damage loop is switched
    /// on.
    /// </summary>
    public System.Action onWipeAttack;
    public bool activeWipeAttack;
    /// <summary>
    /// The delay timer gates the start of wipe damage. After it, each interval tick hits every
    /// living player once and increments wipeAttackCounter.
    /// </summary>
    public Timer wipeAttackIntervalTimer = new Timer(0.5f);
    public Timer wipeAttackDelayTimer = new Timer(1f, false, false);
    int wipeAttackCounter;
    #endregion

    #region Skill_RootExplosion
    Trigger rootExplosionAnimationTrigger = new Trigger();
    [Header("Root Explosion")]
    public GameObject rootExplosionPrefab;
    public UnitAvatar rootExplosionTarget;
    public int rootExplosionCount = 3;
    public float rootExplosionRadius = 15f;
    public float rootExplosionBaseDelay = 0.5f;
    public float rootExplosionDelayInterval = 0.5f;
    public float rootExplosionCreateDelay = 0.5f;
    /// <summary>
    /// Last known position of rootExplosionTarget. Server Update refreshes it each frame, and
    /// Anim_RootExplosion_Fire passes the value from that moment, so the explosions centre on where
    /// the target stood when the fire event played.
    /// </summary>
    Vector2 rootExplosionPrePosition = Vector2.zero;
    /// <summary>
    /// Every root explosion spawned, kept so SetDeadlyState can ForceDestroy them.
    /// </summary>
    List<QBossRootExplosion> rootExplosionList = new List<QBossRootExplosion>();
    Coroutine rootExplosionCoroutine;
    #endregion

    #region Skill_Geometry_Levitation
    /// <summary>
    /// Set on the server by GeometryProjectileCoroutine and advanced by UpdateLevitation. The hook
    /// shows the casting fx whenever the value is not None.
    /// </summary>
    [Header("Levitation")]
    [SyncVar(hook = nameof(OnLevitationPhaseChanged))]
    public ELevitationPhase levitationPhase = ELevitationPhase.None;
    public float levitationHeight = 2f;
    public float levitationRiseTime = 0.8f;
    public float levitationDescendGravity = -10f;
    float levitationTimer;

    public GameObject levitationCastingFxPrefab;
    SpriteFx levitationCastingFx;

    public enum ELevitationPhase
    {
        None,
        Rising,
        Floating,
        Descending,
    }

    /// <summary>
    /// Spawns the casting fx only if none exists and parents it to the body. On return to None, a
    /// magic-circle animation gets EndRequest so it can play its own ending, and any other fx is
    /// despawned at once; the reference is dropped in both cases.
    /// </summary>
    void OnLevitationPhaseChanged(ELevitationPhase oldValue, ELevitationPhase newValue)
    {
        if(newValue != ELevitationPhase.None)
        {
            if(levitationCastingFx == null)
            {
                levitationCastingFx = SpriteFx.Pool.Spawn(levitationCastingFxPrefab, transform.position);
                levitationCastingFx.SetBodyYPos(0.65f);
                levitationCastingFx.SetParent(TopdownActor.body);
            }
        }
        else
        {
            if(levitationCastingFx != null)
            {
                if (levitationCastingFx.overrideAnimationTransition)
                {
                    if(levitationCastingFx.overrideAnimationTransition is SpriteFxAnimation_MagicCircle m)
                    {
                        m.EndRequest = true;
                    }
                    else
                    {
                        levitationCastingFx.Despawn();
                    }
                }
                else
                {
                    levitationCastingFx.Despawn();
                }

                levitationCastingFx = null;
            }
        }
    }
    #endregion

    #region Skill_Geometry_Projectile
    [Header("Geometry Projectile")]
    public GameObject geometryProjectilePrefab;
    public float geometryProjectileRadius = 3f;
    public float geometryProjectileSpeed = 5f;
    /// <summary>
    /// The hook moves a marker effect to each new target; GeometryProjectileCoroutine and
    /// CancelCurrentAction clear it with null.
    /// </summary>
    [SyncVar(hook = nameof(OnGeometryTargetChanged))]
    public UnitAvatar geometryProjectileTarget;
    public GameObject geometryTargetVfxPrefab;
    GameObject geometryTargetVfxInstance;
    public float geometryShapeInterval = 0.5f;

    Coroutine geometryProjectileCoroutine;
    Trigger geometryProjectileAnimationTrigger = new Trigger();
    Trigger geometryProjectileEndAnimationTrigger = new Trigger();

    /// <summary>
    /// Defines one polygon wave: the vertex count and rotation are copied onto the spawned
    /// projectile.
    /// </summary>
    [System.Serializable]
    public class GeometryShapeData
    {
        public int vertexCount = 4;
        public float angleOffset = 90f;
    }

    [System.Serializable]
    public class GeometryScenario
    {
        public GeometryShapeData[] shapes;
    }

    /// <summary>
    /// The default normal scenario fires three squares, the middle one turned 45 degrees from the
    /// other two.
    /// </summary>
    public GeometryScenario[] geometryNormalScenarios = new GeometryScenario[]
    {
            new GeometryScenario
            {
                shapes = new GeometryShapeData[]
                {
                    new GeometryShapeData { vertexCount = 4, angleOffset = 90f },
                    new GeometryShapeData { vertexCount = 4, angleOffset = 45f },
                    new GeometryShapeData { vertexCount = 4, angleOffset = 90f },
                }
            }
    };
    /// <summary>
    /// Empty by default; GeometryProjectileCoroutine then falls back to the normal scenarios even
    /// when the hard pattern is active.
    /// </summary>
    public GeometryScenario[] geometryHardScenarios = new GeometryScenario[0];
    #endregion

    #region AnimationPhase
    /// <summary>
    /// Selects hard geometry scenarios when there are any, and is passed to each tree laser's
    /// Initialize.
    /// </summary>
    public bool HardPatternActivated { get; set; }

    /// <summary>
    /// Marks the zone as usable and records whether the hero is active.
    /// </summary>
    public void SetInitializedBossEnvironment(bool hero)
    {
        NetworkbossZoneInitialized = true;
        NetworkheroActive = hero;
    }
    #endregion

    /// <summary>
    /// Removes the wipe warning and wipe fx that this client may still hold.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();

        DestroyWipeSignal();
    }

    /// <summary>
    /// Runs client visuals first (blinking, warnings, silhouettes) and then, on the server, ages
    /// crack memory, steps levitation, fast move and the stomp phases, tracks the root target and
    /// deals wipe ticks.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (isClient)
        {
            if (changeDarkColor)
            {
                if (!darkBlinkScreenEffectEnd)
                {
                    darkBlinkScreenEffectTimer += Time.deltaTime;

                    if (darkBlinkScreenEffectTimer >= darkBlinkScreenEffectInterval)
                    {
                        darkBlinkScreenEffectTimer = 0f;
                        darkBlinkScreenEffectCount++;

                        // The interval used for the small blink fx is recomputed from the flash
                        // count only when a screen flash fires.
                        darkBlinkCurrentInterval = Mathf.Lerp(darkBlinkStartInterval, darkBlinkEndInterval, Mathf.Min((float)darkBlinkScreenEffectCount / darkBlinkScreenEffectMaxCount, 1f));

                        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0f, 0f, 0f, darkBlinkScreenEffectAlpha), darkBlinkScreenEffectTime, EFlashScreenTImeType.SCALED);

                        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * darkBlinkCameraShakePower, darkBlinkCameraShakePowerTime, 1f);

                        if (blinkSound != null)
                        {
                            blinkSound.Play();
                        }

                        // Once endLastSay is set, this flash is the last; the blink fx below
                        // continues while changeDarkColor stays true.
                        if(endLastSay)
                        {
                            darkBlinkScreenEffectEnd = true;

                            if (isServer)
                            {
                                ReadyToDie = true;
                            }
                        }
                    }
                }

                // Subtracting the interval instead of zeroing keeps the leftover time, so the
                // effect rate holds when a frame overshoots.
                darkBlinkTimer += Time.deltaTime;

                if (darkBlinkTimer >= darkBlinkCurrentInterval)
                {
                    darkBlinkTimer -= darkBlinkCurrentInterval;

                    // Each blink fx appears at a random point within darkBlinkFxRadius of the body
                    // renderer.
                    SpriteFx.Pool.Spawn(darkBlinkFxPrefab, TopdownActor.bodyRenderer.transform.position + (Vector3)Random.insideUnitCircle * darkBlinkFxRadius);
                }
            }

            // Pooled warnings can be despawned elsewhere, so IsSpawned is checked before moving
            // one.
            if (meleeAttackWarning)
            {
                if (!meleeAttackWarning.IsSpawned)
                {
                    meleeAttackWarning = null;
                }
                else
                {
                    meleeAttackWarning.transform.position = transform.position;
                }
            }

            if (outAreaAttackWarning)
            {
                outAreaAttackWarning.transform.position = transform.position;

                // The box is placed relative to the warning, which sits on the boss: with the boss
                // at (5, 0) and the zone centred at (0, 0), the box offset is (-5, 0).
                Vector2 centerPosition = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
                Vector2 boxCenterPosition = centerPosition - (Vector2)transform.position;
                outAreaAttackWarning.SetBoxPosition(boxCenterPosition);
            }

            if (stompWarning)
            {
                if (!stompWarning.IsSpawned)
                {
                    stompWarning = null;
                }
                else
                {
                    stompWarning.transform.position = stompDownTargetPosition;
                }
            }

            // Silhouettes appear during fast move and stomp descent, one each time the 0.11 second
            // timer fires.
            if (fastMoving || stompJumpPhase == EStompJumpPhase.Down)
            {
                if (fastMoveSilhouetteFxTimer.Update(Time.deltaTime))
                {
                    SilhouetteFx.Pool.Spawn(transform.position + new Vector3(0f, TopdownActor.YPos) + Vector3.up * 0.001f)
                        .SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, transform.localScale, 0.4f);
                }
            }
        }

        if (isServer)
        {
            UpdateCrackSpawnedList();
            UpdateLevitation();

            if (fastMoving)
            {
                // Not normalized: the requested step shrinks as the boss nears the snapshot
                // position taken by Anim_FastMove_Request.
                Vector2 dir = fastMovePosition - (Vector2)transform.position;
                TopdownRigidbody.RequestMove(dir * FastMoveSpeed * Time.deltaTime);

                fastMoveTimer += Time.deltaTime;
                if (fastMoveTimer >= FastMoveTime)
                {
                    NetworkfastMoving = false;
                    fastMoveTimer = 0f;
                }
            }

            // The landing point stops tracking once the phase reaches JumpingWait, which is also
            // the moment the descent direction is captured.
            if (stompDownTarget)
            {
                if (stompJumpPhase != EStompJumpPhase.JumpingWait &&
                    stompJumpPhase != EStompJumpPhase.Down)
                {
                    NetworkstompDownTargetPosition = stompDownTarget.transform.position;
                }
            }

            if (stompJumpPhase == EStompJumpPhase.Jump)
            {
                // Drifts toward stompJumpTargetPosition at twice the remaining offset per second
                // while rising.
                Vector2 dir = stompJumpTargetPosition - (Vector2)transform.position;
                TopdownRigidbody.RequestMove(dir * 2f * Time.deltaTime);

                if (jumpUpSpeedTimer.Update(Time.deltaTime))
                {
                    // When the rise ends, the height is snapped to the top and the phase becomes
                    // JumpingWait. A tiny gravity velocity with zero scale holds the body in the
                    // air during the wait.
                    TopdownRigidbody.YPosition = stompJumpUpYPos;

                    NetworkstompJumpPhase = EStompJumpPhase.JumpingWait;
                    stompJumpTargetDirection = stompDownTargetPosition - (Vector2)transform.position;

                    TopdownRigidbody.SetGravityVelocityAndScale(0.01f, 0f);
                }
                else
                {
                    // Ease-out rise: at t = 0.5, easeOutT is 0.75, giving a height of 3.75 with
                    // the default 5.
                    float t = (float)jumpUpSpeedTimer.Ratio;
                    float easeOutT = 1f - (1f - t) * (1f - t);
                    TopdownRigidbody.YPosition = Mathf.Lerp(0f, stompJumpUpYPos, easeOutT);
                }
            }
            else if (stompJumpPhase == EStompJumpPhase.JumpingWait)
            {
                if (stompJumpWaitTimer.Update(Time.deltaTime))
                {
                    // Zero steering keeps the boss from turning during the fall; Anim_Stomp_End
                    // restores it.
                    steeringSpeed = 0f;
                    NetworkstompJumpPhase = EStompJumpPhase.Down;
                    RpcStompJumpDown();
                }
            }
            else if (stompJumpPhase == EStompJumpPhase.Down)
            {
                // The direction was captured at the top and is not normalized, so horizontal speed
                // scales with the distance: a 4-unit offset requests 4 × 20 = 80 units per second.
                Vector2 dir = stompJumpTargetDirection;
                TopdownRigidbody.RequestMove(dir * stompDownMoveSpeed * Time.deltaTime);

                TopdownRigidbody.SetGravityVelocityAndScale(stompDownGravity, 1f);

                // Landing ends the stomp phases and clears the target before the landing hit, the
                // gunpowder ring and the client landing effects.
                if (TopdownRigidbody.IsGrounded)
                {
                    NetworkstompJumpPhase = EStompJumpPhase.None;
                    NetworkstompDownTarget = null;

                    stompDownFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, transform.position, 0f);

                    // Ten directions 36 degrees apart, rotated together by one random offset so
                    // the ring differs on each landing.
                    int count = 10;
                    float offsetAngle = Random.Range(0f, 360f);
                    for (int i = 0; i < count; i++)
                    {
                        var dir_ = BratavexUtility.GetVector2FromAngle((360f / count) * i + offsetAngle);

                        var gunpowderObject = Instantiate(stompDownGunpowderPrefab, transform.position, Quaternion.identity);
                        var gunpowder = gunpowderObject.GetComponent<QBossGunpowder>();
                        NetworkServer.Spawn(gunpowderObject);
                        gunpowder.Initialize(this, dir_, RequestStandardDamage());

                    }

                    RpcStompGrounded();
                }
            }

            // Keeps the snapshot current until the fire event reads it.
            if (rootExplosionTarget)
            {
                rootExplosionPrePosition = rootExplosionTarget.transform.position;
            }

            // Once the delay has passed, the loop checks every player entry. If none has a living
            // avatar it switches itself off; otherwise each interval tick damages every living
            // player.
            if (activeWipeAttack)
            {
                if (wipeAttackDelayTimer.Update(Time.deltaTime))
                {
                    bool everyDie = true;
                    foreach (var other in PlayerSpawner.MultiplayerList)
                    {
                        if (other)
                        {
                            if (other.PlayerAvatar)
                            {
                                if (!other.PlayerAvatar.IsDead)
                                {
                                    everyDie = false;
                                    break;
                                }
                            }
                        }
                    }

                    if (!everyDie)
                    {
                        if (wipeAttackIntervalTimer.Update(Time.deltaTime))
                        {
                            foreach (var other in PlayerSpawner.MultiplayerList)
                            {
                                if (other == null) continue;
                                if (other.PlayerAvatar == null) continue;

                                var player = other.PlayerAvatar;
                                if (!player.IsDead)
                                {
                                    // Damage is the larger of 20% of max HP and the standard
                                    // damage. For example, with 100 max HP and a standard damage
                                    // of 15, it is 20, and a player with 18 HP dies outright.
                                    float damageHp = player.MaxHp * 0.2f;
                                    damageHp = Mathf.Max(RequestStandardDamage(), damageHp);

                                    // 플레이어 체력이 20% 미만이면 바로 Die() 해버림
                                    if (!heroActive)
                                    {
                                        // The counter counts ticks, so from the sixth tick
                                        // (counter 5) every living player dies outright. With
                                        // heroActive set, ticks neither damage nor kill.
                                        if (player.hp < damageHp || wipeAttackCounter >= 5)
                                        {
                                            player.Die();
                                        }
                                        else
                                        {
                                            DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", player.transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack), damageHp,
                                                    EDamageType.ElementalEffectDamage, EDamageFromType.DirectAttack, (player.transform.position - transform.position).normalized, 25);
                                            player.ApplyDamage(damage);
                                        }
                                    }
                                }
                            }

                            // Incremented once per tick, not per player.
                            wipeAttackCounter++;
                        }
                    }
                    else
                    {
                        activeWipeAttack = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each skill adds an entry from IDLE gated by its Trigger and a route back to IDLE. Geometry
    /// adds a loop state that waits for the end Trigger, and stomp has a jump-wait state that ends
    /// either by the down Trigger or by touching the ground.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> transitions = base.SetAnimationTransition();

        transitions.Add(new FSMTransitionMetadata("IDLE", "MELEE_ATTACK", new FSMTransitionCriteria(() => meleeAttackAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("MELEE_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "MELEE_ATTACK_DOUBLE", new FSMTransitionCriteria(() => meleeAttackDoubleAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("MELEE_ATTACK_DOUBLE", "IDLE", new FSMTransitionCriteria(() => true), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "CRACK_MELEE_ATTACK", new FSMTransitionCriteria(() => crackMeleeAttackAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("CRACK_MELEE_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "ROOT_EXPLOSION", new FSMTransitionCriteria(() => rootExplosionAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("ROOT_EXPLOSION", "IDLE", new FSMTransitionCriteria(() => true), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "GEOMETRY_PROJECTILE", new FSMTransitionCriteria(() => geometryProjectileAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("GEOMETRY_PROJECTILE", "GEOMETRY_PROJECTILE_LOOP", new FSMTransitionCriteria(() => true), true));
        transitions.Add(new FSMTransitionMetadata("GEOMETRY_PROJECTILE_LOOP", "GEOMETRY_PROJECTILE_END", new FSMTransitionCriteria(() => geometryProjectileEndAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("GEOMETRY_PROJECTILE_END", "IDLE", new FSMTransitionCriteria(() => true), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "STOMP_UP", new FSMTransitionCriteria(() => stompAnimationTrigger.IsTriggered()), false));
        transitions.Add(new FSMTransitionMetadata("STOMP_UP", "STOMP_JUMPINGWAIT", new FSMTransitionCriteria(() => true), true));
        transitions.Add(new FSMTransitionMetadata("STOMP_JUMPINGWAIT", "STOMP_DOWN", new FSMTransitionCriteria(() => stompDownAnimationTrigger.IsTriggered()), false));
        // Leaves the jump-wait state for IDLE if the body is grounded without the down Trigger
        // having fired.
        transitions.Add(new FSMTransitionMetadata("STOMP_JUMPINGWAIT", "IDLE", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded)));
        transitions.Add(new FSMTransitionMetadata("STOMP_DOWN", "STOMP_END", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded)));
        transitions.Add(new FSMTransitionMetadata("STOMP_END", "IDLE", new FSMTransitionCriteria(() => true), true));

        // TRUE_DIE can be entered from IDLE and from the airborne and fall states, so death is not
        // blocked mid-air.
        transitions.Add(new FSMTransitionMetadata("IDLE", "TRUE_DIE", new FSMTransitionCriteria(() => trueDiePhase > 0), false));
        transitions.Add(new FSMTransitionMetadata("AIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => trueDiePhase > 0), false));
        transitions.Add(new FSMTransitionMetadata("DEADAIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => trueDiePhase > 0), false));
        transitions.Add(new FSMTransitionMetadata("FALL", "TRUE_DIE", new FSMTransitionCriteria(() => trueDiePhase > 0), false));
        transitions.Add(new FSMTransitionMetadata("DEADFALL", "TRUE_DIE", new FSMTransitionCriteria(() => trueDiePhase > 0), false));
        transitions.Add(new FSMTransitionMetadata("TRUE_DIE", "TRUE_DIE2", new FSMTransitionCriteria(() => trueDiePhase > 2), false));

        // groggyPhase -1 is a reset path that returns any state to IDLE.
        transitions.Add(new FSMTransitionMetadata("ANY", "IDLE", new FSMTransitionCriteria(() => groggyPhase == -1), false));
        transitions.Add(new FSMTransitionMetadata("HITFEEDBACK", "GROGGY", new FSMTransitionCriteria(() => groggyPhase > 0)));
        transitions.Add(new FSMTransitionMetadata("IDLE", "GROGGY", new FSMTransitionCriteria(() => groggyPhase > 0)));
        transitions.Add(new FSMTransitionMetadata("GROGGY", "CHANGEDARK", new FSMTransitionCriteria(() => groggyPhase > 1)));

        // Each later groggy step moves on only when groggyPhase passes the next threshold;
        // WIPEREADY_LOOP holds until it exceeds 5.
        transitions.Add(new FSMTransitionMetadata("CHANGEDARK", "HIDE", new FSMTransitionCriteria(() => groggyPhase > 2), true));
        transitions.Add(new FSMTransitionMetadata("HIDE", "SHOW", new FSMTransitionCriteria(() => groggyPhase > 3), true));
        transitions.Add(new FSMTransitionMetadata("SHOW", "WIPEREADY", new FSMTransitionCriteria(() => groggyPhase > 4), true));
        transitions.Add(new FSMTransitionMetadata("WIPEREADY", "WIPEREADY_LOOP", new FSMTransitionCriteria(() => true), true));
        transitions.Add(new FSMTransitionMetadata("WIPEREADY_LOOP", "WIPE", new FSMTransitionCriteria(() => groggyPhase > 5)));
        transitions.Add(new FSMTransitionMetadata("WIPE", "WIPE_END", new FSMTransitionCriteria(() => true), true));

        return transitions;
    }

    /// <summary>
    /// Server only. Stops crack placement and root explosion spawning, ends every tracked crack,
    /// explosion and laser, clears those lists, despawns bullets, then tells clients to stop the
    /// out-area fx.
    /// </summary>
    public void SetDeadlyState()
    {
        if (!isServer)
        {
            return;
        }

        if (createCrackCoroutine != null)
        {
            StopCoroutine(createCrackCoroutine);
        }

        for (int i = 0; i < crackList.Count; i++)
        {
            if (crackList[i] != null)
            {
                crackList[i].ForceEnd();
            }
        }

        crackList.Clear();

        if (rootExplosionCoroutine != null)
        {
            StopCoroutine(rootExplosionCoroutine);
        }

        for (int i = 0; i < rootExplosionList.Count; i++)
        {
            if (rootExplosionList[i] != null)
            {
                rootExplosionList[i].ForceDestroy();
            }
        }

        rootExplosionList.Clear();

        for (int i = 0; i < treeLaserList.Count; i++)
        {
            if (treeLaserList[i] != null)
            {
                treeLaserList[i].ForceDestroy();
            }
        }

        treeLaserList.Clear();

        DespawnAllBullet();

        RpcSetDeadlyState();
    }

    [ClientRpc]
    void RpcSetDeadlyState()
    {
        if (outAreaFxCoroutine != null)
        {
            StopCoroutine(outAreaFxCoroutine);
        }

        outAreaFxCoroutine = null;
    }
    /// <summary>
    /// Frees the action lock, restores steering, ends any stomp, root explosion, levitation or
    /// geometry run, and stops the geometry coroutine.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        currentAction = EAnimation.None;

        steeringSpeed = 1f;

        NetworkstompJumpPhase = EStompJumpPhase.None;
        NetworkstompDownTarget = null;

        rootExplosionTarget = null;
        levitationPhase = ELevitationPhase.None;

        geometryProjectileTarget = null;

        if (geometryProjectileCoroutine != null)
        {
            StopCoroutine(geometryProjectileCoroutine);
            geometryProjectileCoroutine = null;
        }

        // Stomp and levitation change gravity, so it is restored here to normal scale.
        TopdownRigidbody.SetGravityVelocityAndScale(0f, 1f);
    }

    /// <summary>
    /// Clearing the Triggers keeps a stale one from starting its animation later. Warnings are
    /// despawned and the draw order is reset after a raised stomp or levitation.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        TopdownActor.bodyWrapper.sortingOrder = 0;

        stompAnimationTrigger.SetValue(false);
        stompDownAnimationTrigger.SetValue(false);
        rootExplosionAnimationTrigger.SetValue(false);
        geometryProjectileAnimationTrigger.SetValue(false);
        geometryProjectileEndAnimationTrigger.SetValue(false);

        // 예고 AOE 제거
        if (stompWarning)
        {
            stompWarning.Despawn();
            stompWarning = null;
        }

        meleeAttackAnimationTrigger.SetValue(false);
        meleeAttackDoubleAnimationTrigger.SetValue(false);
        crackMeleeAttackAnimationTrigger.SetValue(false);

        if (meleeAttackWarning)
        {
            meleeAttackWarning.Despawn();
            meleeAttackWarning = null;
        }

        if (outAreaAttackWarning)
        {
            outAreaAttackWarning.Despawn();
            outAreaAttackWarning = null;
        }

        DestroyGeometryTargetVfx();
    }

    [ClientRpc]
    void RpcSetSortingOrder(int sortingOrder)
    {
        TopdownActor.bodyWrapper.sortingOrder = sortingOrder;
    }

    /// <summary>
    /// Server only, and ignored while another action holds currentAction. Anim_MeleeAttack_End
    /// releases the lock.
    /// </summary>
    public void MeleeAttack(bool isDouble)
    {
        if (!isServer)
        {
            return;
        }

        if (currentAction != EAnimation.None)
        {
            return;
        }

        currentAction = EAnimation.MeleeAttack;
        RpcMeleeAttack(isDouble);
    }

    [ClientRpc]
    public void RpcMeleeAttack(bool isDouble)
    {
        // The single and double swings use separate Triggers and separate FSM states.
        if (!isDouble)
        {
            meleeAttackAnimationTrigger.SetValue(true);
        }
        else
        {
            meleeAttackDoubleAnimationTrigger.SetValue(true);
        }
    }

    #region Skill_Melee_Animation_Melee
    [AnimatorEvent]
    public void Anim_MeleeAttack_First_Warning()
    {
        // Uses the same circle size and half-second duration as the second swing's warning.
        CreateMeleeAttackWarning(meleeAttackFirstFireData, "112x112", 0.5f);
    }

    [AnimatorEvent]
    public void Anim_MeleeAttack_First_Fire()
    {
        // The swing fx is rotated to the angle from the boss toward CurrentLookingPosition.
        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;

        if (isServer)
        {
            // The server creates the real attack, aimed at the current looking position.
            meleeAttackFirstFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, CurrentLookingPosition, 0.5f);
        }

        if (isClient)
        {
            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.125f, 0.12f, 1f);
            }

            meleeAttackFirstFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(dir)),
                1f, -1, TopdownActor.CenterYPos);
        }
    }

    [AnimatorEvent]
    public void Anim_MeleeAttack_Second_Warning()
    {
        CreateMeleeAttackWarning(meleeAttackSecondFireData, "112x112", 0.5f);
    }

    [AnimatorEvent]
    public void Anim_MeleeAttack_Second_Fire()
    {
        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;

        if (isServer)
        {
            meleeAttackFirstFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, CurrentLookingPosition, 0.5f);
        }

        if (isClient)
        {
            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.125f, 0.12f, 1f);
            }

            meleeAttackFirstFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(dir)),
                1f, -1, TopdownActor.CenterYPos);
        }
    }

    [AnimatorEvent]
    public void Anim_MeleeAttack_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
        }
    }

    /// <summary>
    /// Client only. Replaces any existing melee warning and draws a custom-sized circle on the
    /// boss, where Update keeps it, but only if there is no CombatManager or it allows warnings for
    /// this unit.
    /// </summary>
    public void CreateMeleeAttackWarning(NewWeaponFireData fireData, string size, float time)
    {
        if (!isClient) return;

        if (meleeAttackWarning)
        {
            meleeAttackWarning.Despawn();
            meleeAttackWarning = null;
        }

        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 projectileSize = new Vector2(0f, fireData.CalculateAttackDashDistance());
            float angle = BratavexUtility.GetAngleFromVector(dir);
            var size2 = fireData.GetProjectileSize(angle);
            projectileSize.x += size2.x;
            projectileSize.y += size2.y * 0.5f;

            meleeAttackWarning = AOEWarningFactory.CreateAoe_Circle(transform.position, transform.position + Vector3.up * TopdownActor.CenterYPos,
                AOEWarningFactory.HostileWarningColor, duration: time);

            if (meleeAttackWarning is UI_AOEWarning_Circle aoeCircle)
            {
                aoeCircle.SetCustomMode(size);
            }
        }
    }
    #endregion

    #region Skill_CrackMeleeAttack
    /// <summary>
    /// Server only, and ignored while another action is running. Stores the crack target and the
    /// out-area flag for the later animator events.
    /// </summary>
    public void CrackMeleeAttack(UnitAvatar target, bool outArea = false)
    {
        if (!isServer)
        {
            return;
        }

        if (currentAction != EAnimation.None)
        {
            return;
        }

        currentAction = EAnimation.CrackMeleeAttack;
        crackMeleeAttackTarget = target;
        crackMeleeAttackOutArea = outArea;

        RpcCrackMeleeAttack();
    }

    [ClientRpc]
    public void RpcCrackMeleeAttack()
    {
        crackMeleeAttackAnimationTrigger.SetValue(true);
    }

    /// <summary>
    /// Collects every hitbox overlapping the whole zone box and damages its combat behaviour unless
    /// it lies within outAreaAttackSafeRadius of the boss. With the default 10.5 (squared 110.25),
    /// a unit at offset (8, 8) (squared 128) is hit.
    /// </summary>
    void AttackOutArea()
    {
        Vector2 all_centerPosition = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
        Vector2 all_boxSize = bossZoneTopRight - bossZoneBottomLeft;
        int hitCount = BratavexPhysics2D.OverlapBox(all_centerPosition, all_boxSize, 0f, colliders, CombatManager.Topdown1FLayerMask);

        for (int i = 0; i < hitCount; i++)
        {
            if (colliders[i].TryGetComponent<Hitbox>(out var hitbox))
            {
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);

                if (combatBehaviour)
                {
                    Vector3 offset = combatBehaviour.transform.position - transform.position;

                    if (offset.sqrMagnitude < (outAreaAttackSafeRadius * outAreaAttackSafeRadius))
                    {
                        continue;
                    }

                    DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", combatBehaviour.transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * outAreaAttackDamageRatio,
                        EDamageType.Slice, EDamageFromType.DirectAttack, (combatBehaviour.transform.position - transform.position).normalized, 25);
                    combatBehaviour.ApplyDamage(damage);
                }
            }
        }
    }

    [AnimatorEvent]
    public void Anim_CrackMeleeAttack_Warning()
    {
        float time = 0.5f;

        CreateMeleeAttackWarning(crackMeleeAttackFireData, "112x112", time);

        // Any earlier out-area warning is destroyed even when this swing has no out-area part.
        // Destroy is used because the warning was created with Instantiate rather than from a
        // pool.
        if (outAreaAttackWarning)
        {
            Destroy(outAreaAttackWarning.gameObject);
            outAreaAttackWarning = null;
        }

        if (!crackMeleeAttackOutArea)
        {
            return;
        }

        // Unlike the melee warning, this one is shown only when a CombatManager exists and allows
        // it.
        if (CombatManager.Instance != null && CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 centerPosition = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
            Vector2 boxCenterPosition = centerPosition - (Vector2)transform.position;

            var ui_root = UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.GroundWorld);

            if (ui_root != null)
            {
                outAreaAttackWarning = Instantiate(outAreaAttackWarningPrefab, transform.position, Quaternion.identity, ui_root.transform);
                outAreaAttackWarning.SetFadeTime(time);
                outAreaAttackWarning.SetColor(AOEWarningFactory.HostileWarningColor);
                outAreaAttackWarning.SetBoxPosition(boxCenterPosition); 
                outAreaAttackWarning.SetCircleSize((int)(outAreaAttackSafeRadius * 2f * 16));
            }
        }
    }

    /// <summary>
    /// The server deals the swing and, if flagged, the out-area hit; clients shake the camera, draw
    /// the swing and start the out-area fx.
    /// </summary>
    [AnimatorEvent]
    public void Anim_CrackMeleeAttack_Fire()
    {
        Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;

        if (isServer)
        {
            crackMeleeAttackFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, CurrentLookingPosition, 0.5f);

            if(crackMeleeAttackOutArea)
            {
                AttackOutArea();
            }
        }

        if (isClient)
        {
            // Only the reference is dropped, so Update stops moving the out-area warning from here
            // on.
            outAreaAttackWarning = null;

            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.125f, 0.12f, 1f);
            }

            crackMeleeAttackFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(dir)),
                1f, -1, TopdownActor.CenterYPos);


            if (crackMeleeAttackOutArea)
            {
                // The boss position at fire time becomes the centre of the area kept clear of fx.
                outAreaFxCoroutine = StartCoroutine(SpawnOutAreaFxCoroutine(transform.position));
            }
        }
    }

    /// <summary>
    /// Each tick tries up to 30 random points in the zone box for every effect. A point inside the
    /// radius is redrawn, and if all 30 tries land inside, no effect is placed in that slot.
    /// </summary>
    IEnumerator SpawnOutAreaFxCoroutine(Vector3 safeAreaCenterPosition)
    {
        var centerPosition = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
        var boxSize = bossZoneTopRight - bossZoneBottomLeft;

        float timer_ = outAreaFxTime;

        while (timer_ > 0f)
        {
            yield return new WaitForSeconds(outAreaFxInterval);

            timer_ -= outAreaFxInterval;

            Vector2 halfSize = boxSize * 0.5f;
            float safeRadiusSqr = outAreaAttackSafeRadius * outAreaAttackSafeRadius;

            for (int i = 0; i < outAreaFxCountByTick; i++)
            {
                Vector2 pos;
                int tryCount = 0;
                do
                {
                    pos = centerPosition + new Vector2(
                        Random.Range(-halfSize.x, halfSize.x),
                        Random.Range(-halfSize.y, halfSize.y)
                    );
                    tryCount++;
                } while (((pos - (Vector2)safeAreaCenterPosition).sqrMagnitude < safeRadiusSqr) && tryCount < 30);

                if (tryCount < 30)
                {
                    SpriteFx.Pool.Spawn(outAreaFxPrefab, pos);
                }
            }
        }
    }

    /// <summary>
    /// Cracks are placed only on the server, around the target stored at the start, before the lock
    /// is released.
    /// </summary>
    [AnimatorEvent]
    public void Anim_CrackMeleeAttack_End()
    {
        if (isServer)
        {
            CreateCrack(crackMeleeAttackTarget, crackCount);

            currentAction = EAnimation.None;
            steeringSpeed = 1f;
            crackMeleeAttackTarget = null;
        }
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip the entry that moves into the freed index.
    /// </summary>
    void UpdateCrackSpawnedList()
    {
        for (int i = crackSpawnedList.Count - 1; i >= 0; i--)
        {
            crackSpawnedList[i].timer += Time.deltaTime;

            if (crackSpawnedList[i].timer >= crackSpawnedMemoryTime)
            {
                crackSpawnedList.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// A null or destroyed target spawns nothing. A new wave replaces the stored coroutine handle.
    /// </summary>
    [Server]
    public void CreateCrack(UnitAvatar target, int crackCount)
    {
        if (!target)
        {
            return;
        }

        createCrackCoroutine = StartCoroutine(CreateCracksCoroutine(target, crackCount));
    }

    IEnumerator CreateCracksCoroutine(UnitAvatar target, int crackCount)
    {
        // Fisher–Yates shuffle, so a wave uses each prefab once before repeating. With three
        // cracks and two prefabs, indices 0, 1 and 0 are used.
        List<GameObject> shuffledPrefabs = new List<GameObject>(crackPrefabs);

        for (int i = shuffledPrefabs.Count - 1; i > 0; i--)
        {
            int randIdx = UnityEngine.Random.Range(0, i+1);
            (shuffledPrefabs[i], shuffledPrefabs[randIdx]) = (shuffledPrefabs[randIdx], shuffledPrefabs[i]);
        }

        for (int i = 0; i < crackCount; i++)
        {
            Vector2 position = Vector2.zero;
            bool found = false;

            // Up to 10 candidates are drawn within 3.33 of the target's current position. A
            // candidate is rejected if tiles lie within 2 of it or a recent crack is closer than
            // crackMinDistance, and each rejection waits a frame. If all 10 fail, that crack is
            // skipped.
            for (int trial = 0; trial < 10; trial++)
            {
                // Stops the whole wave once the target is gone, including cracks not yet placed.
                if (!target)
                {
                    // 타겟이 제거되었다면;
                    yield break;
                }

                Vector2 candidate = (Vector2)target.transform.position + Random.insideUnitCircle * 3.33f;

                if(Physics2D.OverlapCircle(candidate, 2f, CombatManager.TileLayerMask))
                {
                    yield return null;
                    continue;
                }

                bool tooClose = false;
                for (int j = 0; j < crackSpawnedList.Count; j++)
                {
                    if (Vector2.Distance(candidate, crackSpawnedList[j].position) < crackMinDistance)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (tooClose)
                {
                    yield return null;
                    continue;
                }

                position = candidate;
                found = true;
                break;
            }

            if (found)
            {
                // The position is recorded before spawning so the following cracks in the same
                // wave keep their distance from it.
                crackSpawnedList.Add(new CrackSpawnedEntry
                {
                    position = position,
                    timer = 0f
                });

                var crackObject = Instantiate(shuffledPrefabs[i % shuffledPrefabs.Count], position, Quaternion.identity);
                var crack = crackObject.GetComponent<QBossCrack>();
                crackList.Add(crack);

                crack.Initialize(this, RequestStandardDamage());

                NetworkServer.Spawn(crackObject);

                yield return null;
            }
        }
    }
    #endregion

    #region Skill_FastMove
    /// <summary>
    /// Steering speed scales how fast the boss turns; these events let the animation freeze and
    /// restore it on the server.
    /// </summary>
    [AnimatorEvent]
    public void Anim_Steering_Lock()
    {
        if (isServer)
        {
            steeringSpeed = 0f;
        }
    }

    [AnimatorEvent]
    public void Anim_Steering_Unlock()
    {
        if(isServer)
        {
            steeringSpeed = 1f;
        }
    }

    public void SetFastMoveTarget(UnitAvatar target)
    {
        if(isServer)
        {
            fastMoveTarget = target;
        }
    }

    /// <summary>
    /// Takes the target's position at the time of this event, not its live position, as the dash
    /// goal.
    /// </summary>
    [AnimatorEvent]
    public void Anim_FastMove_Request()
    {
        if (isServer)
        {
            if (fastMoveTarget != null)
            {
                fastMovePosition = fastMoveTarget.transform.position;

                NetworkfastMoving = true;

                fastMoveTimer = 0f;
            }
        }
    }
    #endregion

    #region Skill_TreeLaser
    /// <summary>
    /// Server only, and skipped without a prefab. The laser gets half the standard damage and the
    /// hard pattern flag, and is tracked for SetDeadlyState.
    /// </summary>
    public void CreateTreeLaser(Vector3 startPosition, Vector3 direction)
    {
        if (isServer)
        {
            if (treeLaserPrefab)
            {
                var laserObject = Instantiate(treeLaserPrefab, startPosition + (Vector3)treeLaserOffset, Quaternion.identity);
                var laser = laserObject.GetComponent<QBossTreeLaser>();
                treeLaserList.Add(laser);
                bool hard = HardPatternActivated;
                laser.Initialize(this, direction, RequestStandardDamage() * 0.5f, hard);
                NetworkServer.Spawn(laserObject);
            }
        }
    }
    #endregion

    #region Skill_Stomp
    /// <summary>
    /// Claims the lock, stores the target and its current position, sends that position to clients
    /// for the warning, and picks a jump point within 1.5 of the boss. The stomp phases then start
    /// only at Anim_Stomp_Jump.
    /// </summary>
    public void StompAttack(UnitAvatar target)
    {
        if (currentAction != EAnimation.None)
        {
            return;
        }

        currentAction = EAnimation.Stomp;
        NetworkstompDownTarget = target;

        if (NetworkstompDownTarget)
        {
            NetworkstompDownTargetPosition = NetworkstompDownTarget.transform.position;
        }

        RpcStompAttack(stompDownTargetPosition);

        stompJumpTargetPosition = (Vector2)transform.position + Random.insideUnitCircle * 1.5f;
    }

    [ClientRpc]
    void RpcStompAttack(Vector2 warningPosition)
    {
        stompAnimationTrigger.SetValue(true);

        // The warning lasts for the rise plus the wait, so it covers the time until the descent
        // begins.
        CreateStompWarning(warningPosition, 2.5f, stompJumpWaitTimer.time + jumpUpSpeedTimer.time);
    }

    [ClientRpc]
    void RpcStompJumpDown()
    {
        stompDownAnimationTrigger.SetValue(true);
    }

    /// <summary>
    /// Plays the landing fx and shake, and removes the stomp warning if it is still spawned.
    /// </summary>
    [ClientRpc]
    public void RpcStompGrounded()
    {
        Vector3 position = transform.position;

        stompDownFireData.CreateSwingFx(false, transform, position, Vector3.zero,
            1f, -1, 0f);

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, new Vector2(0f, 0.5f), 0.4f, 1f);

        if (stompWarning)
        {
            if (stompWarning.IsSpawned)
            {
                stompWarning.Despawn();
            }

            stompWarning = null;
        }
    }

    /// <summary>
    /// Starting the Jump phase here hands movement to Update; a sorting order of 5 draws the boss
    /// above others while airborne.
    /// </summary>
    [AnimatorEvent]
    public void Anim_Stomp_Jump()
    {
        if (isServer)
        {
            NetworkstompJumpPhase = EStompJumpPhase.Jump;
            RpcSetSortingOrder(5);
        }
    }

    [AnimatorEvent]
    public void Anim_Stomp_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
            RpcSetSortingOrder(0);
        }
    }

    /// <summary>
    /// Client only. Replaces any earlier stomp warning with an ellipse at the landing point, which
    /// Update keeps moving.
    /// </summary>
    public void CreateStompWarning(Vector2 position, float radius, float time)
    {
        if (!isClient) return;

        if (stompWarning)
        {
            stompWarning.Despawn();
            stompWarning = null;
        }

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            stompWarning = AOEWarningFactory.CreateAoe_Ellipse(position, position, AOEWarningFactory.HostileWarningColor, radius, time);
        }
    }
    #endregion

    #region Skill_RootExplosion
    /// <summary>
    /// Server only, and ignored while busy. Without a target the explosions centre on the boss.
    /// </summary>
    public void RootExplosion(UnitAvatar target)
    {
        if (!isServer)
        {
            return;
        }

        if (currentAction != EAnimation.None)
        {
            return;
        }

        currentAction = EAnimation.RootExplosion;
        rootExplosionTarget = target;

        if (rootExplosionTarget)
        {
            rootExplosionPrePosition = rootExplosionTarget.transform.position;
        }
        else
        {
            rootExplosionPrePosition = transform.position;
        }

        RpcRootExplosion();
    }

    [ClientRpc]
    public void RpcRootExplosion()
    {
        rootExplosionAnimationTrigger.SetValue(true);
    }

    /// <summary>
    /// The explosions centre on the snapshot at this moment, not on where the target goes later.
    /// </summary>
    [AnimatorEvent]
    public void Anim_RootExplosion_Fire()
    {
        if (!isServer)
        {
            return;
        }

        rootExplosionCoroutine = StartCoroutine(SpawnRootExplosionsCoroutine(rootExplosionPrePosition));
    }

    [AnimatorEvent]
    public void Anim_RootExplosion_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
            rootExplosionTarget = null;
        }
    }

    /// <summary>
    /// Skips drawing when a CombatManager hides warnings for this unit. The ellipse radius is the
    /// prefab's collisionRadius, and each warning lasts rootExplosionCreateDelay.
    /// </summary>
    [ClientRpc]
    void RpcCreateRootExplosionWarnings(Vector2[] positions)
    {
        if (CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            return;
        }

        if (!rootExplosionPrefab)
        {
            return;
        }

        QBossRootExplosion explosion = rootExplosionPrefab.GetComponent<QBossRootExplosion>();

        for (int i = 0; i < positions.Length; i++)
        {
            AOEWarningFactory.CreateAoe_Ellipse(positions[i], positions[i], AOEWarningFactory.HostileWarningColor, explosion.collisionRadius, rootExplosionCreateDelay);
        }
    }

    IEnumerator SpawnRootExplosionsCoroutine(Vector2 targetPrePosition)
    {
        if (!rootExplosionPrefab)
        {
            yield break;
        }

        // Each explosion tries up to 10 random points within rootExplosionRadius. Points outside
        // an initialized zone are redrawn without using up a try, while tile-blocked points use
        // one. After 10 blocked tries, the explosion falls back to the centre.
        var positions = new List<Vector2>();

        for (int i = 0; i < rootExplosionCount; i++)
        {
            Vector2 position = targetPrePosition;

            for (int qwer = 0; qwer < 10; qwer++)
            {
                Vector2 randomOffset = Random.insideUnitCircle * rootExplosionRadius;
                Vector2 candidate = targetPrePosition + randomOffset;

                if (bossZoneInitialized)
                {
                    if (candidate.x < bossZoneBottomLeft.x || candidate.x > bossZoneTopRight.x ||
                        candidate.y < bossZoneBottomLeft.y || candidate.y > bossZoneTopRight.y)
                    {
                        qwer--;
                        continue;
                    }
                }

                if(Physics2D.OverlapCircle(candidate, 1f, CombatManager.TileLayerMask))
                {
                    continue;
                }

                position = candidate;
                break;
            }

            positions.Add(position);
        }

        // Sorts farthest first. Because the delay grows with the index, explosions go off from the
        // outside inward: 0.5, 1.0 and 1.5 seconds with the defaults.
        positions.Sort((a, b) =>
            Vector2.Distance(b, targetPrePosition).CompareTo(Vector2.Distance(a, targetPrePosition))
        );

        RpcCreateRootExplosionWarnings(positions.ToArray());

        // Spawning waits one second with the defaults, half a second longer than the warnings
        // last.
        yield return new WaitForSeconds(rootExplosionCreateDelay + 0.5f);

        for (int i = 0; i < positions.Count; i++)
        {
            var explosionObject = Instantiate(rootExplosionPrefab, positions[i], Quaternion.identity);
            var explosion = explosionObject.GetComponent<QBossRootExplosion>();
            rootExplosionList.Add(explosion);
            float delay = rootExplosionBaseDelay + rootExplosionDelayInterval * i;
            // Each explosion deals a third of the standard damage.
            explosion.Initialize(this, RequestStandardDamage() * 0.33f, delay);
            NetworkServer.Spawn(explosionObject);
        }
    }
    #endregion

    #region Skill_Geometry
    /// <summary>
    /// Rising eases the height up over levitationRiseTime: at t = 0.5 it is 0.75 × 2 = 1.5. A tiny
    /// gravity velocity with zero scale holds the body while rising and floating. Descending
    /// applies levitationDescendGravity until grounded, then restores normal gravity and the draw
    /// order.
    /// </summary>
    void UpdateLevitation()
    {
        if (levitationPhase == ELevitationPhase.Rising)
        {
            levitationTimer += Time.deltaTime;
            float t = Mathf.Clamp01(levitationTimer / levitationRiseTime);
            float easeOutT = 1f - (1f - t) * (1f - t);
            TopdownRigidbody.YPosition = Mathf.Lerp(0f, levitationHeight, easeOutT);
            TopdownRigidbody.SetGravityVelocityAndScale(0.01f, 0f);

            if (t >= 1f)
            {
                TopdownRigidbody.YPosition = levitationHeight;
                levitationPhase = ELevitationPhase.Floating;
            }
        }
        else if (levitationPhase == ELevitationPhase.Floating)
        {
            TopdownRigidbody.SetGravityVelocityAndScale(0.01f, 0f);
        }
        else if (levitationPhase == ELevitationPhase.Descending)
        {
            TopdownRigidbody.SetGravityVelocityAndScale(levitationDescendGravity, 1f);

            if (TopdownRigidbody.IsGrounded)
            {
                levitationPhase = ELevitationPhase.None;

                TopdownRigidbody.SetGravityVelocityAndScale(0f, 1f);

                RpcSetSortingOrder(0);
            }
        }
    }

    /// <summary>
    /// Replaces the marker so only one exists at a time, parented to the new target so it follows
    /// it.
    /// </summary>
    void OnGeometryTargetChanged(UnitAvatar oldValue, UnitAvatar newValue)
    {
        DestroyGeometryTargetVfx();

        if (newValue && geometryTargetVfxPrefab)
        {
            geometryTargetVfxInstance = Instantiate(geometryTargetVfxPrefab, newValue.transform.position, Quaternion.identity, newValue.transform);
        }
    }

    /// <summary>
    /// Lets a VfxFadeDestroy fade the marker out when the object has one; otherwise it is destroyed
    /// at once.
    /// </summary>
    void DestroyGeometryTargetVfx()
    {
        if (geometryTargetVfxInstance)
        {
            var fade = geometryTargetVfxInstance.GetComponent<VfxFadeDestroy>();
            if (fade)
            {
                fade.StopAndDestroy();
            }
            else
            {
                Destroy(geometryTargetVfxInstance);
            }
            geometryTargetVfxInstance = null;
        }
    }

    /// <summary>
    /// Server only. The action lock is released by the end of the coroutine, not by an animator
    /// event, and steering stays locked until then.
    /// </summary>
    public void GeometryProjectile(UnitAvatar target)
    {
        if (!isServer)
        {
            return;
        }

        if (currentAction != EAnimation.None)
        {
            return;
        }

        currentAction = EAnimation.GeometryProjectile;
        steeringSpeed = 0f;
        geometryProjectileTarget = target;

        RpcGeometryProjectileStart();

        geometryProjectileCoroutine = StartCoroutine(GeometryProjectileCoroutine(target));
    }

    [ClientRpc]
    void RpcGeometryProjectileStart()
    {
        geometryProjectileAnimationTrigger.SetValue(true);
    }

    [ClientRpc]
    void RpcGeometryProjectileEnd()
    {
        geometryProjectileEndAnimationTrigger.SetValue(true);
    }

    IEnumerator GeometryProjectileCoroutine(UnitAvatar target)
    {
        // Hard scenarios are used only if the hard pattern is on and at least one exists.
        var scenarios = HardPatternActivated && geometryHardScenarios.Length > 0
            ? geometryHardScenarios
            : geometryNormalScenarios;

        if (scenarios.Length == 0)
        {
            yield break;
        }

        var scenario = scenarios[Random.Range(0, scenarios.Length)];
        var shapes = scenario.shapes;

        // 1. Levitation 상승
        levitationPhase = ELevitationPhase.Rising;
        levitationTimer = 0f;
        RpcSetSortingOrder(5);
        // Waits for UpdateLevitation to switch the phase from Rising to Floating.
        while (levitationPhase == ELevitationPhase.Rising)
        {
            yield return null;
        }

        // 2. 캐스팅
        yield return new WaitForSeconds(1.8f);

        // 3. 도형 순회 발사
        float travelTime = geometryProjectileRadius / geometryProjectileSpeed;
        for (int i = 0; i < shapes.Length; i++)
        {
            // The centre is taken again for every shape from the target's current position, or
            // from the boss if the target is gone.
            Vector2 center = target ? (Vector2)target.transform.position : (Vector2)transform.position;

            SpawnGeometryShape(center, shapes[i]);

            // 도형이 타겟에 도달할 때까지 대기 (이동 시간 + 소멸 대기)
            yield return new WaitForSeconds(travelTime + 0.5f);

            // 다음 도형 발사 전 인터벌
            if (i < shapes.Length - 1)
            {
                yield return new WaitForSeconds(geometryShapeInterval);
            }
        }

        // 4. 도형 발사 완료 → 상승 종료 애니메이션
        geometryProjectileTarget = null;
        RpcGeometryProjectileEnd();
        levitationPhase = ELevitationPhase.Descending;
        // The lock is released only after UpdateLevitation reports the boss is grounded.
        while (levitationPhase == ELevitationPhase.Descending)
        {
            yield return null;
        }

        currentAction = EAnimation.None;
        steeringSpeed = 1f;
        geometryProjectileCoroutine = null;
    }

    /// <summary>
    /// The shape fields are set before NetworkServer.Spawn, so the synced values go out with the
    /// spawn.
    /// </summary>
    [Server]
    void SpawnGeometryShape(Vector2 center, GeometryShapeData shape)
    {
        if (!geometryProjectilePrefab)
        {
            return;
        }

        var geomObject = Instantiate(geometryProjectilePrefab, (Vector3)center, Quaternion.identity);
        var geomProj = geomObject.GetComponent<QBossGeometryProjectile>();
        geomProj.NetworkvertexCount = shape.vertexCount;
        geomProj.NetworkangleOffset = shape.angleOffset;
        geomProj.Networkradius = geometryProjectileRadius;
        geomProj.NetworkmoveSpeed = geometryProjectileSpeed;
        geomProj.Initialize(this, RequestStandardDamage(), center);
        NetworkServer.Spawn(geomObject);
    }
    #endregion

    #region Skill_Wipe
    [AnimatorEvent]
    public void Anim_HideShadow()
    {
        TopdownActor.SetActiveShadow(false);
    }

    /// <summary>
    /// Server only; does nothing until the zone is initialized. It places the boss at the zone
    /// centre, stops it from facing its aim and sets a fixed facing.
    /// </summary>
    [AnimatorEvent]
    public void Anim_MoveCenter()
    {
        if (isServer)
        {
            if (!bossZoneInitialized)
            {
                return;
            }

            Vector2 centerPosition = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
            ReqSetPosition(centerPosition);
            lookAtAimedDir = false;
            TopdownRigidbody.Direction = 1f;
        }
    }

    [AnimatorEvent]
    public void Anim_ShowShadow()
    {
        TopdownActor.SetActiveShadow(true);
    }
    /// <summary>
    /// Replaces any earlier signal with a rectangle covering the initialized zone, or a 25 by 20
    /// box centred on the boss otherwise.
    /// </summary>
    public void CreateWipeSignal()
    {
        if (wipeSignalWarning)
        {
            wipeSignalWarning.Despawn();
            wipeSignalWarning = null;
        }

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector3 center = transform.position;
            Vector2 size = new Vector2(25, 20);
            if (bossZoneInitialized)
            {
                center = (bossZoneBottomLeft + bossZoneTopRight) / 2f;
                size = bossZoneTopRight - bossZoneBottomLeft;
            }

            wipeSignalWarning = AOEWarningFactory.CreateAoe_Rectangle(transform.position, center, AOEWarningFactory.HostileWarningColor, size, wipeSignalTime);
        }
    }

    public void DestroyWipeSignal()
    {
        if (wipeSignalWarning)
        {
            wipeSignalWarning.Despawn();
            wipeSignalWarning = null;
        }

        if (wipeFx)
        {
            wipeFx.Despawn();
            wipeFx = null;
        }
    }

    /// <summary>
    /// Runs on every instance for the effects. With heroActive, the self-destroying fx variant is
    /// used. On the server it fires onWipeAttack and starts the wipe damage loop in Update.
    /// </summary>
    [AnimatorEvent]
    public void Anim_CreateWipeFx()
    {
        GameObject fxPrefab_ = wipeFxPrefab;
        if (heroActive)
        {
            fxPrefab_ = wipeFxPrefab_Autodestroy;
        }

        if (fxPrefab_)
        {
            wipeFx = SpriteFx.Pool.Spawn(fxPrefab_, wipeFxPoint.position);
        }

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0f, 3f) * 0.0625f, 2f, 1f);

        if (isServer)
        {
            onWipeAttack?.Invoke();
            activeWipeAttack = true;
        }
    }

    /// <summary>
    /// Hides the shadow. When the hero is active, it enables the hard next stage of the current
    /// environment if one is set.
    /// </summary>
    [AnimatorEvent]
    public void WipeEnd()
    {
        if (TopdownActor)
        {
            TopdownActor.SetActiveShadow(false);
        }

        if (heroActive)
        {
            var env_base = BossEnvironment_QBossAdv.Current;
            if (env_base && env_base.nextStage_hard)
            {
                env_base.nextStage_hard.gameObject.SetActive(true);
            }
        }
    }
    #endregion
}
