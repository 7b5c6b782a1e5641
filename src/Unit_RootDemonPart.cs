/*
 * Runs one boss body part that belongs to a parent Unit_RootDemon. It handles the part's appear
 * and eye animations, ties its targetability and invulnerability to whether the eye is open, and
 * runs one of three attack patterns plus a close-range elliptical blast. Server code decides state
 * and deals damage, while ClientRpc methods replay warnings, sounds and camera effects on clients;
 * the animator transition lists only read the synced flags isOpendEye, isDestroyed and
 * trueDiePhase. An attack starts with Attack, which sets a trigger that moves the body animator
 * into ATTACK; Anim_Attack then runs the pattern chosen by attackType, and Anim_AttackEnd clears
 * the busy flag so the next Attack is accepted. Line bullets and the close blast are queued with
 * delays and resolved later in Update. A lethal hit only puts the part into a weakened "destroyed"
 * state; a positive trueDiePhase cancels everything pending, and DieTruly performs the real death.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;


public partial class Unit_RootDemonPart : UnitAvatar
{
    /// <summary>
    /// One queued line bullet: where it spawns, its horizontal direction (+1 or -1, multiplied into
    /// Vector2.right when it fires) and a countdown. Update ticks every entry and fires and removes
    /// it once the countdown runs out.
    /// </summary>
    private class LineAttackData
    {
        public Vector2 startPosition;
        public int attackDir;
        /// <summary>
        /// Created with a zero duration; the constructor overwrites it with the real per-bullet
        /// delay.
        /// </summary>
        public Timer startDelayTimer = new Timer(0);

        public LineAttackData(Vector2 startPosition, int nextAttackDir, float startDelayTime)
        {
            this.startPosition = startPosition;
            this.attackDir = nextAttackDir;
            startDelayTimer.time = startDelayTime;
        }
    }
    /// <summary>
    /// Result buffer for the close-range blast's overlap query, shared by every instance and filled
    /// and read within one Update call. Only as many hits as fit in its 20 slots can be processed.
    /// </summary>
    private static Collider2D[] colliders = new Collider2D[20];

    /// <summary>
    /// Chooses which pattern Anim_Attack runs for this part.
    /// </summary>
    public enum EAttackType
    {
        Line,
        Point,
        Laser
    }

    /// <summary>
    /// Set on each client by RpcStartAttackAnimation; the body animator's IDLE/IDLE_DESTROYED to
    /// ATTACK transitions poll it through IsTriggered.
    /// </summary>
    private Trigger attackAnimationTrigger = new Trigger();
    /// <summary>
    /// Last known target position, refreshed every Update while a target exists. LineAttack and
    /// PointAttackCoroutine aim here once attackTarget has become null.
    /// </summary>
    private Vector3 prevAttackTargetPosition = Vector2.zero;

    #region Inspector Variables
    [Header("Root Demon Part")]
    [SyncVar]
    public Unit_RootDemon parent;

    public EAttackType attackType;

    /// <summary>
    /// Any positive value sends all three animators to DEAD, and the hook cancels attacks and
    /// warnings.
    /// </summary>
    [SyncVar(hook = nameof(OnTrueDiePhaseChanged))]
    public int trueDiePhase;

    /// <summary>
    /// Assignments through this property go through the SyncVar setter, which is passed
    /// OnTrueDiePhaseChanged as its hook.
    /// </summary>
    public int NetworktrueDiePhase
    {
        get => trueDiePhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref trueDiePhase, 140737488355328uL, OnTrueDiePhaseChanged);
    }

    /// <summary>
    /// Set by CheckDeadlyDamage on the first lethal hit. It moves the body to IDLE_DESTROYED,
    /// lowers the line and point counts and switches to laserRoot_DestroyedPrefab.
    /// </summary>
    [SyncVar]
    public bool isDestroyed;

    public bool NetworkisDestroyed
    {
        get => isDestroyed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isDestroyed, 281474976710656uL, null);
    }

    /// <summary>
    /// Hard mode adds one bullet per line, doubles every third point strike, and is handed to each
    /// laser root.
    /// </summary>
    [SyncVar] public bool hardPatternActivated;

    public bool NetworkhardPatternActivated
    {
        get => hardPatternActivated;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref hardPatternActivated, 562949953421312uL, null);
    }

    #region Eye
    [Header("Eye")]
    public Animator2D_SpriteRenderer eyeAnimator;
    public Animator2D_SpriteRenderer eyeCircleAnimator;
    public SpriteRenderer darkBodyRenderer;
    public GameObject openEyeFxPrefab;
    public WavingLight2D eyeLight;
    /// <summary>
    /// Change in eyeLight.scaleMultiplier per second. At 4, the light grows from 0 to 1 in 0.25 s;
    /// at 2, it shrinks from 1 to 0 in 0.5 s.
    /// </summary>
    public float eyeLightScaleSpeedUp = 4;
    public float eyeLightScaleSpeedDown = 2;

    /// <summary>
    /// Server-owned eye state. It drives both eye animators, the dark body fade and the eye light;
    /// OpenEye and CloseEye also tie it to targetability and invulnerability.
    /// </summary>
    [SyncVar] public bool isOpendEye;

    public bool IsEyeOpened => isOpendEye;
    #endregion

    #region Tentacle Move Pattern
    [Header("Tentacle")]
    public List<GameObject> tentacleBulletPrefabs = new List<GameObject>();
    #endregion

    #region Tentacle Pattern : Line Attack
    [Header("Pattern : Line Attack")]
    public float lineBulletDamageRatio = 1f;
    /// <summary>
    /// Lines per attack; lineCount_DestroyedState replaces it once isDestroyed is set.
    /// </summary>
    public int lineCount = 5;
    public int lineCount_DestroyedState = 3;
    /// <summary>
    /// Each line fires lineBulletCount bullets, spaced lineBulletInterval seconds apart.
    /// </summary>
    public int lineBulletCount = 1;
    public float lineBulletInterval = 1;
    /// <summary>
    /// A line's first bullet waits lineStartDelay plus a random extra of up to lineStarDelayError,
    /// so with the defaults it waits 1.5 to 2.1 s.
    /// </summary>
    public float lineStartDelay = 1.5f;
    public float lineStarDelayError = 0.6f;
    /// <summary>
    /// Vertical distance between neighbouring lines.
    /// </summary>
    public float lineSpacing = 2;

    /// <summary>
    /// Server-side queue of pending line bullets. lineAttackWarnings holds the warnings each client
    /// created, so they can be despawned on true death.
    /// </summary>
    private List<LineAttackData> lineAttackDataList = new List<LineAttackData>();
    private List<UI_AOEWarning_RangeAttackLine> lineAttackWarnings = new List<UI_AOEWarning_RangeAttackLine>();
    #endregion

    #region Tentacle Pattern : Point Attack
    [Header("Pattern : Point Attack")]
    public float pointBulletDamageRatio = 1f;
    /// <summary>
    /// Number of strikes, fired pointInterval seconds apart; pointCount_DestroyedState replaces the
    /// count once destroyed.
    /// </summary>
    public int pointCount = 5;
    public int pointCount_DestroyedState = 3;
    public float pointInterval = 1.5f;
    #endregion

    #region Tentacle Pattern : Laser Attack
    [Header("Pattern : Laser Attack")]
    public float laserBulletDamageRatio = 1f;
    public RootDemonLaserRoot laserRootPrefab;
    public RootDemonLaserRoot laserRoot_DestroyedPrefab;
    /// <summary>
    /// Laser roots spawned per laser attack. laserRootList keeps them so that true death can force
    /// them to end.
    /// </summary>
    public int laserRootCount = 1;

    private List<RootDemonLaserRoot> laserRootList = new List<RootDemonLaserRoot>();
    #endregion

    #region Tentacle Pattern : Too Closer To Target
    [Header("pattern : Too Closer To Target")]
    public GameObject lineAttackBulletPrefab;
    public FMODUnity.StudioEventEmitter lineAttackSoundEvent;

    public FMODUnity.StudioEventEmitter laserAttackSoundEvent;

    public float tooCloserToTargetBulletDamageRatio = 0.75f;
    public float tooCloserToTargetRadius = 3.5f;
    /// <summary>
    /// Half-width of the blast ellipse; its half-height is this times the yScale, so 5.5 by 2.75
    /// with the defaults.
    /// </summary>
    public float tooCloserToTargetAttackRadius = 5.5f;
    public float tooCloserToTargetAttackRadius_yScale = 0.5f;
    /// <summary>
    /// Seconds between ToCloserAttack and the damage being dealt in Update.
    /// </summary>
    public Timer tooCloserToTargetAttackDelayTimer = new Timer(1f);

    public GameObject tooCloserToTargetAttackFxPrefab;
    public FMODUnity.StudioEventEmitter tooCloserToTargetWarningSoundEvent;
    public FMODUnity.StudioEventEmitter tooCloserToTargetAttackSoundEvent;

    private UI_AOEWarning_Ellipse tooCloserToTargetWarning;
    /// <summary>
    /// True while a close blast is pending; it blocks a second ToCloserAttack until Update resolves
    /// the blast.
    /// </summary>
    private bool isStartTooCloserToTargetAttack;
    public bool IsStartTooCloserToTargetAttack => isStartTooCloserToTargetAttack;
    #endregion

    #region Appear
    [Header("Appear")]
    private bool isAppearAnimationRunning = false;
    #endregion
    #endregion

    #region Appear
    protected override void Awake()
    {
        base.Awake();

        // Every server-side damage event is checked, so a lethal hit turns into the destroyed
        // state instead of a death.
        OnDamagedServerside += CheckDeadlyDamage;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // The part starts untargetable, closed-eyed and invulnerable; OpenEye reverses all three.
        // canBeTarget works as a counter, so every decrement here or in CloseEye needs a matching
        // increment.
        canBeTarget--;
        isOpendEye = false;
        StartInvulnerable();
    }

    protected override void Start()
    {
        base.Start();

        // sprite animator transition setting
        List<FSMTransitionMetadata> lTransitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "APPEAR", ()=>
            {
                return isAppearAnimationRunning;
            }, false),
            new FSMTransitionMetadata("APPEAR", "IDLE", ()=>
            {
                // Two APPEAR to IDLE entries exist: this unconditional one with the true flag, and
                // the next one, which leaves as soon as the parent reports that it has appeared.
                return true;
            }, true),
            new FSMTransitionMetadata("APPEAR", "IDLE", ()=>
            {
                return parent && parent.IsAppeared;
            }, false),
            new FSMTransitionMetadata("IDLE", "EYEOPENING", ()=>
            {
                return isOpendEye;
            }, false),
            new FSMTransitionMetadata("EYEOPENING", "EYESOPENED", ()=>
            {
                return true;
            }, true),
            new FSMTransitionMetadata("EYESOPENED", "EYECLOSING", ()=>
            {
                return !isOpendEye;
            }, false),
            new FSMTransitionMetadata("EYECLOSING", "IDLE", ()=>
            {
                return true;
            }, true),
            new FSMTransitionMetadata("ANY", "DEAD", ()=>
            {
                return trueDiePhase > 0;
            },false)
        };
        eyeAnimator.SetTransition(lTransitions);

        // circle animator transition setting
        List<FSMTransitionMetadata> lCircleTransitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "EYEOPENING", ()=>
            {
                return isOpendEye;
            }, false),
            new FSMTransitionMetadata("EYEOPENING", "EYESOPENED", ()=>
            {
                return true;
            }, true),
            new FSMTransitionMetadata("EYESOPENED", "EYECLOSING", ()=>
            {
                return !isOpendEye;
            }, false),
            new FSMTransitionMetadata("EYECLOSING", "IDLE", ()=>
            {
                return true;
            }, true),
            new FSMTransitionMetadata("ANY", "DEAD", ()=>
            {
                return trueDiePhase > 0;
            },false)
        };
        eyeCircleAnimator.SetTransition(lCircleTransitions);
    }

    // body animator transition setting
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "APPEAR", ()=>
            {
                return isAppearAnimationRunning;
            }, false),
            new FSMTransitionMetadata("APPEAR", "IDLE", ()=>
            {
                return true;
            }, true),
            new FSMTransitionMetadata("APPEAR", "IDLE", ()=>
            {
                return parent && parent.IsAppeared;
            }, false),
            new FSMTransitionMetadata("IDLE", "IDLE_DESTROYED", ()=>
            {
                return isDestroyed;
            }, false),
            new FSMTransitionMetadata("IDLE", "ATTACK", ()=>
            {
                return attackAnimationTrigger.IsTriggered();
            }, false),
            new FSMTransitionMetadata("IDLE_DESTROYED", "ATTACK", ()=>
            {
                return attackAnimationTrigger.IsTriggered();
            }, false),
            new FSMTransitionMetadata("ATTACK", "IDLE", ()=>
            {
                return !isDestroyed;
            }, true),
            new FSMTransitionMetadata("ATTACK", "IDLE_DESTROYED", ()=>
            {
                return isDestroyed;
            }, true),
            new FSMTransitionMetadata("IDLE", "DEAD", ()=>
            {
                return trueDiePhase > 0;
            }, false),
            new FSMTransitionMetadata("IDLE_DESTROYED", "DEAD", ()=>
            {
                return trueDiePhase > 0;
            }, false),
            new FSMTransitionMetadata("ATTACK", "DEAD", ()=>
            {
                return trueDiePhase > 0;
            }, false)
        };
    }
    #endregion

    #region Update
    protected override void Update()
    {
        base.Update();

        if (attackTarget)
        {
            prevAttackTargetPosition = attackTarget.transform.position;
        }

        // too closer to target attack
        if (isServer && isStartTooCloserToTargetAttack && tooCloserToTargetAttackDelayTimer.Update(Time.deltaTime))
        {
            // The blast first queries a circle with the full radius, then keeps only colliders
            // inside the ellipse. With radii 5.5 and 2.75, an offset of (3,2) gives 9/30.25 +
            // 4/7.5625 ≈ 0.83 and is hit, while an offset of (0,3) gives 9/7.5625 ≈ 1.19 and is
            // skipped.
            int hitCount = BratavexPhysics2D.OverlapCircle(transform.position, tooCloserToTargetAttackRadius, colliders, CombatManager.Topdown1FLayerMask);
            for (int i = 0; i < hitCount; i++)
            {
                Vector3 offset = colliders[i].transform.position - transform.position;
                float radiusX = tooCloserToTargetAttackRadius;
                float radiusY = tooCloserToTargetAttackRadius * tooCloserToTargetAttackRadius_yScale;

                // outside of ellipse
                if ((offset.x * offset.x) / (radiusX * radiusX) + (offset.y * offset.y) / (radiusY * radiusY) > 1f)
                {
                    continue;
                }

                // Only colliders that carry a Hitbox with a combat behaviour at index 0 take
                // damage, pushed in the direction from the part's centre toward the victim.
                if (colliders[i].TryGetComponent(out Hitbox hitbox))
                {
                    CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
                    if (combatBehaviour)
                    {
                        DamageInstance damage = DamageInstance.GetDamage(this, "BasicAttack", combatBehaviour.transform.position,
                            GetHostileFactionLayers(EDamageFromType.DirectAttack),
                            RequestStandardDamage() * tooCloserToTargetBulletDamageRatio,
                            EDamageType.Projectile, EDamageFromType.DirectAttack,
                            ((Vector2)(combatBehaviour.transform.position - transform.position)).normalized, 25, 1f);
                        combatBehaviour.ApplyDamage(damage);
                    }
                }
            }

            // Clients play the blast's sound, effect and camera shake. The flag and the timer are
            // then reset so the next ToCloserAttack starts a full delay.
            RpcTooCloserToTargetAttackEnd();
            isStartTooCloserToTargetAttack = false;
            tooCloserToTargetAttackDelayTimer.Ratio = 0f;
        }

        // dark body fade
        if (isOpendEye || trueDiePhase > 0)
        {
            // The dark overlay fades to alpha 0 while the eye is open or the part is dying, and
            // back to 0.75 otherwise, at 10 per second: a full change takes 0.075 s.
            Color color = darkBodyRenderer.color;
            color.a = Mathf.MoveTowards(color.a, 0f, Time.deltaTime * 10f);
            darkBodyRenderer.color = color;
        }
        else
        {
            Color color = darkBodyRenderer.color;
            color.a = Mathf.MoveTowards(color.a, 0.75f, Time.deltaTime * 10f);
            darkBodyRenderer.color = color;
        }

        // eye light
        if (isOpendEye)
        {
            // The light scale is clamped to the range 0 to 1 in both directions.
            if (eyeLight.scaleMultiplier < 1f)
            {
                float scale = eyeLight.scaleMultiplier;
                scale += Time.deltaTime * eyeLightScaleSpeedUp;
                if (scale > 1f)
                {
                    scale = 1f;
                }
                eyeLight.scaleMultiplier = scale;
            }
        }
        else if (eyeLight.scaleMultiplier >= 0f)
        {
            float scale = eyeLight.scaleMultiplier;
            scale -= Time.deltaTime * eyeLightScaleSpeedDown;
            if (scale < 0f)
            {
                scale = 0f;
            }
            eyeLight.scaleMultiplier = scale;
        }

        // line attack bullets
        for (int i = 0; i < lineAttackDataList.Count; i++)
        {
            // Entries come from LineAttack; each one fires once, when its own delay expires.
            LineAttackData attackData = lineAttackDataList[i];
            if (attackData.startDelayTimer.Update(Time.deltaTime))
            {
                // Each bullet gets up to ±0.25 of vertical jitter. The end point lies 5 units
                // along attackDir and only sets the bullet's heading.
                Vector2 startPosition = attackData.startPosition + Vector2.up * UnityEngine.Random.Range(-0.25f, 0.25f);
                Vector2 endPosition = startPosition + Vector2.right * (float)attackData.attackDir * 5f;

                Bullet.Pool.Spawn(
                    lineAttackBulletPrefab,
                    startPosition, false,
                    EDamageFromType.DirectAttack, "BasicAttack",
                    RequestStandardDamage() * lineBulletDamageRatio, 5,
                    5f,
                    this, this.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    0,
                    startPosition, endPosition,
                    null, null, 0f, showSwingFx: true);

                // The decrement keeps i aligned after the removal, so the entry that moves into
                // this slot is not skipped.
                lineAttackDataList.RemoveAt(i--);
            }
        }
    }
    #endregion

    // Mothod (called by Animation) : Appear ------------------------------------------------------------
    #region Appear
    [AnimatorEvent]
    public void Anim_AppearShout()
    {
        // camera shaking
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Weak);
        // Runs on every peer that plays the animation, because camera effects are local.
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous,
            new Vector2(0.0625f, 0.0625f), 0.2f, 1f);
    }

    [AnimatorEvent]
    public void Anim_AppearEyeOpen()
    {
        if (!isServer) return;
        // Opens the eye directly, without changing canBeTarget or invulnerability as OpenEye does.
        isOpendEye = true;
    }

    [AnimatorEvent]
    public void Anim_AppearEyeClose()
    {
        if (!isServer) return;
    }

    [AnimatorEvent]
    public void Anim_AppearEnd()
    {
        // Only the server notifies the parent, but every peer clears its local appear flag.
        if (isServer)   // ServerSide (server)
        {
            parent.AppearEndSignal();
        }

        isAppearAnimationRunning = false;
    }
    #endregion
    #region Appear/Despawn
    public void Appear()
    {
        if (isServer)
        {
            // The flag is set through the RPC, so it changes on clients, including a host's local
            // client.
            RpcAppearTrigger();
        }
    }

    [ClientRpc]
    private void RpcAppearTrigger()
    {
        isAppearAnimationRunning = true;
    }

    // used when part is normally die in pre-assigned phase (pre-assigned despawn)
    public void SkipAppear()
    {
        // Clears the appear flag on clients and shuts the eye directly, without touching
        // canBeTarget.
        if (isServer)
        {
            RpcSkipAppear();
            isOpendEye = false;
        }
    }

    [ClientRpc]
    private void RpcSkipAppear()
    {
        isAppearAnimationRunning = false;
    }

    #endregion

    // Mothod (called by Animation) : Die ------------------------------------------------------------
    #region Die
    [AnimatorEvent]
    public void Anim_DieCameraShaking()
    {
        // Heavier, impact-type camera shake played during the death animation.
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
            new Vector2(1f, 1f)*0.5f, 0.2f, 1f);
    }
    #endregion

    // Mothod (called by Update() or Other Method) : work as fsm, factor it ------------------------------------------------------------
    #region FSM
    // Server Signal --------------------------------------
    #region Server Signal
    private void CheckDeadlyDamage(DamageInstance damage)
    {
        // Only the first lethal hit acts; later damage to a destroyed part is ignored here.
        if (isDestroyed)
        {
            return;
        }

        if (hp <= 0)
        {
            // The current action is cancelled and the part is marked destroyed. CloseEye then
            // makes it untargetable and invulnerable, but only if the eye was open at that moment.
            CancelCurrentAction();
            isDestroyed = true;
            CloseEye();

            // hp is put back just above zero so the part stays alive in its destroyed state.
            hp = 0.01f;
            eyeCircleAnimator.gameObject.SetActive(false);
        }
    }
    #endregion

    #region Die
    // Server Signal : Start Die coroutine
    public void DieTruly()
    {
        // Server only. Invulnerability is lifted before the base Die is called with zero and null.
        if (!isServer)
        {
            return;
        }

        StopInvulnerable();
        Die(0, null);
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        // Each client turns off the movement collider once the part has died.
        this.TopdownRigidbody.MovementCollider.enabled = false;
    }

    #region TrueDie (change targetable, remove attacking)
    /// <summary>
    /// Runs when the phase becomes positive. The server stops the point coroutine, ends every
    /// laser, drops queued line bullets and the pending blast; every peer that runs the hook
    /// despawns its own warnings.
    /// </summary>
    private void OnTrueDiePhaseChanged(int oldValue, int newValue)
    {
        if (newValue > 0)
        {
            // cancel all behavior
            if (isServer)
            {
                // cancel pattern couroutine
                if (currentPatternCoroutine != null)
                {
                    StopCoroutine(currentPatternCoroutine);
                    currentPatternCoroutine = null;
                }

                // cancel all laser pattern
                for (int i = 0; i < laserRootList.Count; i++)
                {
                    laserRootList[i].ForcedEndLaser();
                }
                // Roots are ended first and then forgotten, so later attacks start from an empty
                // list.
                laserRootList.Clear();

                // cancel all line pattern
                lineAttackDataList.Clear();

                // cancel tooCloser to target
                isStartTooCloserToTargetAttack = false;
            }

            // despawn all warning
            for (int i = 0; i < lineAttackWarnings.Count; i++)
            {
                if (lineAttackWarnings[i] && lineAttackWarnings[i].IsSpawned)
                {
                    lineAttackWarnings[i].Despawn();
                }
            }
            lineAttackWarnings.Clear();

            // too closer to target pattern warning
            if (tooCloserToTargetWarning && tooCloserToTargetWarning.IsSpawned)
            {
                tooCloserToTargetWarning.Despawn();
            }
            tooCloserToTargetWarning = null;
        }
    }
    #endregion

    #endregion

    // Client Signal --------------------------------------
    #region Cancel Current Action Behavior
    public override void CancelCurrentAction()
    {
        // Also runs Anim_AttackEnd, which resets isAttacking so a new Attack can start.
        base.CancelCurrentAction();

        Anim_AttackEnd();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
    }
    #endregion

    /// <summary>
    /// bossZone_lb is used as the minimum corner and bossZone_rt as the maximum corner: it bounds
    /// line placement, point clamping and laser spawning, so it must be set before any attack.
    /// </summary>
    public void SetBossZone(Vector2 lb, Vector2 rt)
    {
        bossZone_lb = lb;
        bossZone_rt = rt;
    }

    // Eye Move Pattern Mothod ------------------------------------------------------------
    #region Eye Move Pattern
    public void OpenEye(bool firstSetup = false)
    {
        if (!isServer)
        {
            return;
        }

        // firstSetup skips the already-open check. Each call that passes adds one to canBeTarget,
        // while CloseEye subtracts one only when the eye is open.
        if (isOpendEye && !firstSetup)
        {
            return;
        }

        canBeTarget++;
        isOpendEye = true;
        StopInvulnerable();
    }

    public void CloseEye()
    {
        if (!isServer)
        {
            return;
        }

        if (!isOpendEye)
        {
            return;
        }

        canBeTarget--;
        isOpendEye = false;
        StartInvulnerable();
    }

    [AnimatorEvent]
    public void Anim_CreateOpenEyeFx()
    {
        // No effect is spawned once the part is destroyed; the tiny downward offset is applied to
        // the spawn position.
        if (openEyeFxPrefab && !isDestroyed)
        {
            SpriteFx.Pool.Spawn(openEyeFxPrefab, eyeAnimator.transform.position + Vector3.down * 0.0001f);
        }
    }

    public void OpenEye_DramaticDie()
    {
        if (!isServer)
        {
            return;
        }

        // Opens the eye for the death sequence without changing targetability or invulnerability.
        isOpendEye = true;
    }
    #endregion

    // Attack Mothod ------------------------------------------------------------
    #region Attack
    private bool isAttacking = false;
    private UnitAvatar attackTarget;
    private Coroutine currentPatternCoroutine;
    private Vector2 bossZone_lb, bossZone_rt;

    /// <summary>
    /// Server only. target is dereferenced immediately, so it must not be null.
    /// </summary>
    public void Attack(UnitAvatar target)
    {
        if (!isServer)
        {
            return;
        }

        if (isAttacking)
        {
            return;
        }

        isAttacking = true;
        attackTarget = target;
        prevAttackTargetPosition = attackTarget.transform.position;
        RpcStartAttackAnimation();
    }

    [ClientRpc]
    public void RpcStartAttackAnimation()
    {
        attackAnimationTrigger.SetValue(true);
    }

    #region Pattern Common
    public void Anim_Attack()
    {
        if (!isServer)
        {
            return;
        }

        // Only the point pattern is a coroutine and is stored, so true death can stop it; line and
        // laser attacks finish setting up within this call.
        switch (attackType)
        {
            case EAttackType.Line:
                LineAttack();
                break;
            case EAttackType.Point:
                currentPatternCoroutine = StartCoroutine(PointAttackCoroutine());
                break;
            case EAttackType.Laser:
                LaserAttack();
                break;
        }
    }

    public void Anim_AttackEnd()
    {
        if (!isServer)
        {
            return;
        }

        if (!isAttacking)
        {
            return;
        }

        isAttacking = false;
    }
    #endregion

    #region Pattern : Line Attack
    public void LineAttack()
    {
        // The destroyed state uses the smaller line count.
        int lineCount = isDestroyed ? this.lineCount_DestroyedState : this.lineCount;

        Vector3 attackTargetPosition = attackTarget == null ? prevAttackTargetPosition : attackTarget.transform.position;
        // Returns the row index of the lowest line so the block of rows fits the zone vertically.
        // For 5 lines at spacing 2, modOffset is -2 and the rows span y-4 to y+4; if the zone top
        // is y+3, the overflow of 1 shifts the start by 1+(int)(1/2)=1 to -3, giving y-6 to y+2.
        // With an even count the block sits one row high: 4 lines use rows -1 to 2.
        int antiCentipedePattern(float yPosition)
        {
            float netY = yPosition;
            int modOffset = -((lineCount - 1) / 2);
            float yTopBound = netY + (this.lineSpacing * ((lineCount - 1) + modOffset));
            float yBotBound = netY + (this.lineSpacing * modOffset);

            int antiCentipedeNetMod = modOffset;
            if (yTopBound > this.bossZone_rt.y)
            {
                float exceedDis = yTopBound - this.bossZone_rt.y;
                antiCentipedeNetMod -= (1 + (int)(exceedDis / this.lineSpacing));
            }
            // Both checks measure the unshifted block, so if it overflows both edges the two
            // shifts partly cancel.
            if (yBotBound < this.bossZone_lb.y)
            {
                float exceedDis = this.bossZone_lb.y - yBotBound;
                antiCentipedeNetMod += (1 + (int)(exceedDis / this.lineSpacing));
            }

            return antiCentipedeNetMod;
        }

        float centerY = attackTargetPosition.y;

        int lineStartOffsetMod = antiCentipedePattern(centerY);
        for (int i = 0; i < lineCount; i++)
        {
            // spawn warning
            int lineAttackDir = BratavexUtility.GetRandomSign();
            // Each line starts 1 unit outside the zone on the side opposite its travel: direction
            // 1 starts left of the zone's minimum x and moves right.
            Vector2 startPosition = new Vector2(
                    lineAttackDir == 1 ? bossZone_lb.x - 1f : bossZone_rt.x + 1f,
                    attackTargetPosition.y + lineSpacing * (i + lineStartOffsetMod)
                );

            // spawn bullet data
            float nextAttackStartDelay = lineStartDelay + UnityEngine.Random.Range(0f, lineStarDelayError);
            int nextLineBulletCount = lineBulletCount;
            if (hardPatternActivated)
            {
                nextLineBulletCount += 1;
            }
            for (int j = 0; j < nextLineBulletCount; j++)
            {
                LineAttackData attackData = new LineAttackData(startPosition, lineAttackDir, nextAttackStartDelay + lineBulletInterval * j);
                lineAttackDataList.Add(attackData);
            }

            RpcCreateLineAttackWarning(startPosition, lineAttackDir);
        }

        // The lines are fixed once placed, so the target is released here.
        attackTarget = null;
    }

    [ClientRpc]
    private void RpcCreateLineAttackWarning(Vector2 startPosition, int attackDir)
    {
        // The 26-unit warning is drawn when no CombatManager exists or it allows warnings for this
        // part; the sound plays either way.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 endPosition = startPosition + Vector2.right * (float)attackDir * 26f;
            UI_AOEWarning_RangeAttackLine lineAttackWarning =
                AOEWarningFactory.CreateAoe_RangeAttackLine(startPosition, endPosition,
                    AOEWarningFactory.HostileWarningColor, 0.75f);
            lineAttackWarnings.Add(lineAttackWarning);
        }

        if (lineAttackSoundEvent)
        {
            lineAttackSoundEvent.Play();
        }
    }
    #endregion

    #region Pattern : Point Attack
    private IEnumerator PointAttackCoroutine()
    {
        // The destroyed state uses the smaller strike count.
        int pointCount = this.pointCount;
        if (isDestroyed)
        {
            pointCount = pointCount_DestroyedState;
        }

        for (int i = 0; i < pointCount; i++)
        {
            // In hard mode, strikes 0, 3, 6 and so on fire twice, so 5 strikes yield 7 bullets.
            bool isDoubleAttack = false;
            if (hardPatternActivated)
            {
                isDoubleAttack = (i % 3 == 0);
            }

            int loopCount = 1;
            if (isDoubleAttack) loopCount++;
            for (int j = 0; j < loopCount; j++)
            {
                // Each bullet lands within 0.25 of the live target, or of its last known position.
                Vector3 bulletSpawnPosition = (attackTarget == null ? prevAttackTargetPosition : attackTarget.transform.position) + (Vector3)UnityEngine.Random.insideUnitCircle * 0.25f;
                if (j == 1)
                {
                    // The second bullet of a double strike is pushed 2 to 3 units in a random
                    // direction, then clamped into the boss zone.
                    bulletSpawnPosition += (Vector3)UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 3f);
                    bulletSpawnPosition.x = Mathf.Clamp(bulletSpawnPosition.x, bossZone_lb.x, bossZone_rt.x);
                    bulletSpawnPosition.y = Mathf.Clamp(bulletSpawnPosition.y, bossZone_lb.y, bossZone_rt.y);
                }

                Bullet.Pool.Spawn(
                    tentacleBulletPrefabs[UnityEngine.Random.Range(0, tentacleBulletPrefabs.Count)],
                    bulletSpawnPosition, false,
                    EDamageFromType.DirectAttack, "BasicAttack",
                    RequestStandardDamage() * pointBulletDamageRatio, 25,
                    5f,
                    this, this.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    0,
                    bulletSpawnPosition, bulletSpawnPosition,
                    null, null, 0f, showSwingFx: true);
            }

            // The pattern stops early once the target is lost or dead; the check comes after
            // firing, so the current strike still happens.
            if (attackTarget == null || attackTarget.IsDead)
            {
                break;
            }

            yield return new WaitForSeconds(pointInterval);
        }

        currentPatternCoroutine = null;
        attackTarget = null;
    }
    #endregion

    #region Pattern : Laser Attack
    public void LaserAttack()
    {
        RootDemonLaserRoot nextLaserRootPrefab = isDestroyed ? laserRoot_DestroyedPrefab : laserRootPrefab;

        // Spawn points are taken around the zone centre. A random angle of 30 to 150, times the
        // random sign, is turned into a direction, squashed to 40% vertically and scaled by a
        // quarter of the zone width.
        Vector2 randomSpawnCenter = (bossZone_lb + bossZone_rt) / 2f;
        Vector2 randomSpawnSize = bossZone_rt - bossZone_lb;

        for (int i = 0; i < laserRootCount; i++)
        {
            int dir = BratavexUtility.GetRandomSign(0);
            Vector2 nextSpawnPosition = randomSpawnCenter + (Vector2)BratavexUtility.GetVector3FromAngle(UnityEngine.Random.Range(30f, 150f) * dir) * new Vector2(1, 0.4f) * randomSpawnSize.x * 0.25f;
            // Each root is spawned on the network, given this part as owner with the damage ratio
            // and the hard-mode flag, and tracked for forced ending.
            RootDemonLaserRoot laserRoot = Instantiate(nextLaserRootPrefab, nextSpawnPosition, Quaternion.identity);
            NetworkServer.Spawn(laserRoot.gameObject);
            laserRoot.SetOwner(this, laserBulletDamageRatio);
            laserRoot.SetHardPatternActivated(hardPatternActivated);
            laserRootList.Add(laserRoot);
        }

        RpcCreateLaserAttack();
    }

    [ClientRpc]
    private void RpcCreateLaserAttack()
    {
        if (laserAttackSoundEvent)
        {
            laserAttackSoundEvent.Play();
        }
    }
    #endregion

    #region Pattern : Too Closer To Target
    /// <summary>
    /// call before target set to NULL
    /// </summary>
    public void ToCloserAttack()
    {
        if (!isServer)
        {
            return;
        }

        // Server only, and ignored while a blast is pending; the timer restarts, and Update deals
        // the damage when it expires.
        if (isStartTooCloserToTargetAttack)
        {
            return;
        }

        isStartTooCloserToTargetAttack = true;
        tooCloserToTargetAttackDelayTimer.Ratio = 0f;
        RpcCreateTooCloserToTargetWarning();
    }

    [ClientRpc]
    void RpcCreateTooCloserToTargetWarning()
    {
        // Any previous warning is removed, so each client shows only one ellipse at a time.
        if (tooCloserToTargetWarning && tooCloserToTargetWarning.IsSpawned)
        {
            tooCloserToTargetWarning.Despawn();
        }

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            // The warning lasts the timer's delay minus 0.5 s (0.5 s with the default 1 s) and is
            // switched to the "180" custom mode.
            if (AOEWarningFactory.CreateAoe_Ellipse(transform.position, transform.position, AOEWarningFactory.HostileWarningColor, 3.5f, tooCloserToTargetAttackDelayTimer.time - 0.5f) is UI_AOEWarning_Ellipse ellipseWarning)
            {
                tooCloserToTargetWarning = ellipseWarning;
                ellipseWarning.SetCustomMode("180");
            }
        }

        if (tooCloserToTargetWarningSoundEvent)
        {
            tooCloserToTargetWarningSoundEvent.Play();
        }
    }

    [ClientRpc]
    private void RpcTooCloserToTargetAttackEnd()
    {
        // Client-side feedback for the moment the blast lands; the damage itself was already
        // applied in the server's Update.
        if (tooCloserToTargetAttackSoundEvent)
        {
            tooCloserToTargetAttackSoundEvent.Play();
        }

        if (tooCloserToTargetAttackFxPrefab)
        {
            SpriteFx.Pool.Spawn(tooCloserToTargetAttackFxPrefab, transform.position);
        }

        // camera shaking
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Weak);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
            Vector2.up * 0.6f, 0.5f, 1f);
    }
    #endregion
    #endregion
    #endregion
}
