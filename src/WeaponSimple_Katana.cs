/*
 * Server-side katana weapon logic. Update advances the gauge, timed buffs, sheath hardening,
 * delayed extra swings and stack-driven stat changes each frame. LateUpdate turns a held attack
 * button into sheath special attacks, quick draws or ordinary attack triggers. Animation events
 * arrive as strings in OnServerReceivedMessage and set the synced sheath flags that the 2D
 * animators set up in Start read through transition predicates. Handlers subscribed in
 * OnInitialized feed hits, dashes, counters and magic casts into the gauge, dash stack, electric
 * charge and magic blade features. Stat bonuses added to the owner's avatar are undone by matching
 * subtractions, and the Rpc methods only play effects, sounds and warnings on clients.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
using System;
using System.Runtime.InteropServices;

public class WeaponSimple_Katana : WeaponSimple
{
    #region 일반 공격
    /// <summary>
    /// Set by AttackButtonDown and cleared by AttackButtonUp, CancelWeaponAction and the
    /// stuck-blade break. LateUpdate polls it every frame, so holding the button keeps firing
    /// sheath attacks whenever the sheath timer allows.
    /// </summary>
    bool isAttackButtonDown;
    /// <summary>
    /// Set when a dash attack trigger is sent and cleared at the end of LateUpdate. While it is
    /// set, LateUpdate does not also send a plain attack trigger in the same frame.
    /// </summary>
    bool isDashAttackInputCurrentFrame;
    /// <summary>
    /// Runs only while isAttackInputLocked is set. Update clears the lock once the timer's Update
    /// reports true.
    /// </summary>
    Timer attackInputLockTimer = new Timer(0.75F);
    /// <summary>
    /// Set when a stuck blade breaks free. While it is set, AttackButtonDown, SubAttackButtonDown
    /// and the sheath attack branch of LateUpdate ignore input.
    /// </summary>
    bool isAttackInputLocked;
    #endregion

    #region Katana Gauge Bar
    [Header("Katana Gauge Bar")]
    public bool hasKatanaGauge;
    public UI_KatanaBar katanaBarPrefab;
    UI_KatanaBar katanaBar;
    /// <summary>
    /// Server-only gauge value, clamped to the range 0 to 1. Clients only see the coarser
    /// clientSideKatanaGauge copy.
    /// </summary>
    float currentKatanaGauge;
    /// <summary>
    /// Gauge synced in tenths and truncated: a server gauge of 0.57 becomes (short)5.7 = 5, which
    /// clients show as 0.5.
    /// </summary>
    [SyncVar][Space(10)] public short clientSideKatanaGauge;
    #endregion

    #region Special Attack
    [Header("Special Attack")]
    public int specialAttackCost = 6;
    public int SpecialAttackCost //기력 소모량 외부에서 참조용
    {
        get
        {
            // The reduction stat is a percentage of the base cost, the result is clamped at zero,
            // and it is truncated to int. For example, with a base of 6: 25 gives 6 - 1.5 = 4.5,
            // returned as 4; 50 gives 3; 120 gives -1.2, clamped to 0.
            var cost = specialAttackCost - specialAttackCost * (Networkowner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100F);
            if (cost < 0F)
                cost = 0F;
            return (int)cost;
        }
    }
    #endregion

    #region Katana Gauge Options
    [Header("Katana Gauge Options")]
    public bool useAttackToFillGauge;
    /// <summary>
    /// Hits and sheathed auto-fill set its Ratio back to 0. Update drains the gauge only after this
    /// delay has run out again.
    /// </summary>
    public Timer katanaGaugeDisappearDelayTimer = new Timer(2F, false, false);
    public float katanaGaugeDisappearSpeed = 0.1F;
    public float attackToFillGaugeValue = 0.1F;
    /// <summary>
    /// Lets the gauge fill at most once per frame, so a swing that hits several victims in one
    /// frame adds attackToFillGaugeValue only once. LateUpdate clears it.
    /// </summary>
    bool isFilledGaugeCurrentFrame;

    public bool useAutoFillOnSheath;
    public float autoFillOnSheathSpeed = 1F;
    /// <summary>
    /// OnBeginCastMagicServerside resets it when it spends gauge, which holds off sheathed
    /// auto-fill until the delay passes again.
    /// </summary>
    Timer autoFillDelayTimer = new Timer(0.5F, false, false);
    #endregion

    #region Magic Damage Enhancement
    [Header("Magic Damage Enhancement")]
    public bool useMagicDamageEnhancement;
    public float magicDamageEnhancementCost = 0.1F;
    public int magicDamageEnhancementValue = 20;
    /// <summary>
    /// Records that MagicDamageBonus was raised, so OnEndCastMagicServerside or OnInitialized
    /// subtracts it exactly once.
    /// </summary>
    bool isMagicDamageEnhancementActive;
    #endregion

    #region Quick Draw
    [Header("Quick Draw")]
    public bool useQuickDraw;
    public NewWeaponFireData quickDrawFireData;
    public NewWeaponFireData greatDrawFireData;
    /// <summary>
    /// Set by the "StartSheathAnimation_QuickDraw" message and cleared by "StopSheathAnimation" or
    /// CancelWeaponAction.
    /// </summary>
    bool isQuickDrawAnimationRunning;
    /// <summary>
    /// Set by StartQuickDraw after it sends the QuickDraw trigger, and cleared when the quick-draw
    /// animation message arrives or the action is cancelled.
    /// </summary>
    bool isWaitQuickDrawAnimation;
    /// <summary>
    /// Set when attack is pressed in sheath state with quick draw enabled. LateUpdate consumes it
    /// once no sheath or quick-draw animation is running.
    /// </summary>
    bool isQuickDrawInputReserved;
    #endregion

    #region Speed Buff (Nanmu)
    [Header("Speed Buff (Nanmu)")]
    public bool useNanmu;
    bool isNanmuActive;
    public GameObject nanmuStartFxPrefab;
    public StudioEventEmitter nanmuStartSoundEvent;
    /// <summary>
    /// ActivateNanmu restarts it. Update advances it with delta divided by the buff-duration
    /// factor, so higher BuffDuration makes it last longer.
    /// </summary>
    public Timer nanmuEndTimer = new Timer(8F);

    public NewWeaponFireData[] nanmuExtraSwingFireDatas = new NewWeaponFireData[0];
    public float nanmuExtraSwingDuration = 0.5F;
    /// <summary>
    /// One countdown per basic swing made during Nanmu. Update fires an extra swing and removes the
    /// entry when its countdown reaches zero.
    /// </summary>
    List<float> nanmuExtraSwingTimers = new List<float>();
    /// <summary>
    /// Running total of extra swings. Taken modulo the fire data count, it cycles through
    /// nanmuExtraSwingFireDatas in order.
    /// </summary>
    int nanmuExtraSwingCount;
    #endregion

    #region Magic Blade
    [Header("Magic Blade")]
    public bool useMagicBlade;
    public GameObject magicBladePrefab;
    public string magicBladeDamageId = "KatanaMagicBlade";
    public float magicBladeDamge = 20F;
    #endregion

    #region Smash Ready
    [Header("Smash Ready")]
    bool smashAttackRequest;
    #endregion

    #region Sheath
    [Header("Sheath")]
    public ESheathActionType sheathActionType;
    public float sheathAttackTime = 0.75F;
    /// <summary>
    /// Advanced in LateUpdate, faster while Issen is castable. After each sheath attack its time is
    /// reset from sheathAttackTime and attack speed.
    /// </summary>
    Timer sheathAttackTimer = new Timer(0.75F);
    /// <summary>
    /// Set in RpcCreateSpecialAttackFx. The katana animator's SHEATH to SHEATH transition reads it,
    /// so every sheath attack replays the sheath state.
    /// </summary>
    Trigger sheathAttackTrigger = new Trigger();
    /// <summary>
    /// Passed to StartParryInvincible on the deflect path of StartSpecialAttackAnimation.
    /// </summary>
    const float DefaultDeflectingInvincibleTime = 0.176F;
    /// <summary>
    /// Turned on by the "StartSheath" message and off by "StopSheath", "StopSheath_QuickDraw" or
    /// CancelWeaponAction. It gates sheath attacks and quick-draw reservation.
    /// </summary>
    [SyncVar] public bool sheathStateEnabled;
    /// <summary>
    /// Set by the "StartBladeSheath" message. Every sheath animator predicate and the sheathed
    /// auto-fill depend on it.
    /// </summary>
    [SyncVar] public bool isBladeSheathed;

    /// <summary>
    /// Routes writes through Mirror's generated SyncVar setter, which records the change for
    /// synchronization to clients.
    /// </summary>
    public bool NetworkisBladeSheathed
    {
        get => isBladeSheathed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isBladeSheathed, 32uL, null);
    }

    /// <summary>
    /// Tracks the sheath animation between the "StartSheathAnimation" and "StopSheathAnimation"
    /// messages. While true, new sheath attacks and guard toggles wait, and sub-attack presses may
    /// be reserved.
    /// </summary>
    [SyncVar] public bool isSheathAnimationRunning;

    public StudioEventEmitter sheathSoundEvent;
    public StudioEventEmitter sheathEndSoundEvent;
    /// <summary>
    /// Increments on every sheath attack. Its value modulo 2 alternates the special attack index
    /// between 0 and 1.
    /// </summary>
    int sheathAttackCount;

    /// <summary>
    /// Records a sub-attack press made during a quick-draw sheath animation. LateUpdate replays it
    /// as a guard entry when the animations end.
    /// </summary>
    bool isSheathInputReserved;
    #endregion

    #region Range Attack
    [Header("Range Attack")]
    public GameObject rangeAttackSwingFxPrefab;
    #endregion

    #region Deflecting
    [Header("Deflecting")]
    public NewWeaponFireData deflectingIceData;
    /// <summary>
    /// Ensures FIXEDATTACKSPEED is added once when dash stacks appear. It is subtracted once when
    /// they run out, on re-initialization or on server stop.
    /// </summary>
    bool isActivatedFixedAttackSpeed;
    #endregion

    #region Dash Stack
    [Header("Dash Stack")]
    public int dashStackCount = 6;
    /// <summary>
    /// Each paid dash adds to it, up to dashStackCount, and each basic attack projectile removes
    /// one. The hook refreshes the stack UI on clients.
    /// </summary>
    [SyncVar(hook = nameof(OnDashStackCounterChanged))] public int dashStackCounter;
    public UI_KatanaDashStack dashStackUIPrefab;
    UI_KatanaDashStack dashStackUI;
    public int dashStackFixedAttackSpeed = 300;
    /// <summary>
    /// Replaces the normal basic attacks while any dash stack remains.
    /// </summary>
    public List<NewWeaponFireData> basicAttack_Overheat_FireDatas = new List<NewWeaponFireData>();
    #endregion

    #region Electric Charge Issen
    [Header("Electric Charge Issen")]
    [SyncVar(hook = nameof(OnElectricChargeStackCountChanged))] public int electricChargeStackCount;
    public int electricChargeStackCountMax = 10;
    public UI_KatanaDashStack electricChargeUIPrefab;
    UI_KatanaDashStack electricChargeUI;
    public NewWeaponFireData electricChargeIssenFireData;
    /// <summary>
    /// Recomputed by Update every server frame from the stack count. GetSpecialAttack reads it to
    /// swap in the Issen fire data.
    /// </summary>
    [SyncVar] public bool isElectricChargeIssenAttack;
    public int electricChargeIssenCost = 2;
    public float electricChargeIssenAttackSpeedMultiplier = 3F;
    /// <summary>
    /// Limits charge gain to one stack per frame. It is cleared at the end of Update's server
    /// block.
    /// </summary>
    bool isElectricChargeStackCountChangedCurrentFrame;
    #endregion

    #region Eclipse
    [Header("Eclipse")]
    public Animator2D_Basic katanaEnhancementAnimator;
    public GameObject defaultStateUnlitObject;
    public GameObject eclipseStateUnlitObject;
    public Animator2D_Basic eclipseActivateAnimator;
    public GameObject eclipseActivateFxPrefab;
    public string eclipseBuffId = "KATANA_ECLIPSE";
    /// <summary>
    /// Remembers how many swords the current Eclipse consumed, so the FinalWeaponDamage bonus
    /// removed on expiry equals the one added.
    /// </summary>
    int consumedSwordCount;
    /// <summary>
    /// Buff flag. The hook swaps the unlit objects and spawns the activation effect on clients.
    /// </summary>
    [SyncVar(hook = nameof(OnEclipseBuffActivatedChanged))] public bool isEclipseBuffActivated;
    /// <summary>
    /// Latched at the start of each basic attack animation and cleared when it ends. A swing that
    /// started during the buff keeps Eclipse fire data and bonuses even if the buff expires
    /// mid-swing.
    /// </summary>
    [SyncVar] public bool isEclipseAttackActivated;
    public NewWeaponFireData[] eclipseBasicAttackFireDatas = new NewWeaponFireData[0];
    public NewWeaponFireData[] eclipseDashAttackFireDatas = new NewWeaponFireData[0];
    /// <summary>
    /// SubAttackButtonDown sets its time on activation. Update ends the buff when it runs out.
    /// </summary>
    Timer eclipseBuffTimer = new Timer(1F);
    #endregion

    #region Sheath hardening
    [Header("Sheath hardening")]
    public bool useSheathHardening;
    /// <summary>
    /// Accumulates only while the blade is drawn and idle. It resets to zero each time a hardening
    /// level is gained.
    /// </summary>
    float hardeningTimer;
    public Animator2D_Basic katanaHardeningAnimator;
    public Animator2D_Basic katanaHardeningScabbardAnimator;
    /// <summary>
    /// Logical hardening level. The DamageReduction bonus is proportional to it, and only
    /// SetSheathHardeningCounter should change it, so the stat stays matched.
    /// </summary>
    int hardeningCount;
    /// <summary>
    /// Hardening level scaled to 0 to 4 and synced for the hardening animators and the fragment
    /// spawns.
    /// </summary>
    [SyncVar] public int hardeningCount_Visual;
    Trigger sheathAttackTrigger_ForHardeingAnimator = new Trigger();
    public List<Transform> hardeningFragmentPoints = new List<Transform>();
    public List<Unit_LibraryLivingStatue_Fragment> hardeningFragments = new List<Unit_LibraryLivingStatue_Fragment>();
    /// <summary>
    /// True after sheathing at maximum hardening. While true, attacks use the stuck fire data,
    /// hardening stops growing and sub-attack input is ignored.
    /// </summary>
    bool isBladeStuck;
    /// <summary>
    /// Counts attacks made while stuck. Reaching the maximum hardening count breaks the blade free.
    /// </summary>
    int stuckBladeAttackCounter;
    /// <summary>
    /// Armed at each basic attack animation start and cleared after its first projectile, so an
    /// attack that spawns several projectiles counts once toward breaking free.
    /// </summary>
    bool isStuckBladeAttackCounterChangedCurrentFrame;
    public NewWeaponFireData[] stuckBladeAttack_FireDatas = new NewWeaponFireData[0];
    public Transform sheathHardeningBreakPoint;
    public GameObject sheathHardeningBreakFxPrefab;
    public StudioEventEmitter sheathHardeningBreakSoundEvent;
    public string sheathHardeningBuffId = "KATANASHEATHHARDENING";
    #endregion

    #region Enhanced Dash Attack
    [Header("Enhanced Dash Attack")]
    public NewWeaponFireData enhancedDashAttackFireData_Physical;
    public NewWeaponFireData enhancedDashAttackFireData_Fire;
    public NewWeaponFireData enhancedDashAttackFireData_Lightning;
    public NewWeaponFireData enhancedDashAttackFireData_Ice;
    /// <summary>
    /// Turned on and off from outside through ActivateEnhancedDashAttack and
    /// DeactivateEnhancedDashAttack. GetDashAttack reads it.
    /// </summary>
    [SyncVar] public bool isEnhancedDashAttackActive;
    [SyncVar] public EDamageElementalType enhancedDashAttackElementalType;
    #endregion

    #region Animation
    [Space(10)]
    public Animator2D_Basic katanaAnimator;
    public Animator2D_Basic scabbardAnimator;
    #endregion

    #region Fx, Sound
    /// <summary>
    /// Kept so that OnInitialized can unsubscribe from the previous controller before it subscribes
    /// to a new one.
    /// </summary>
    WeaponControllerSimple weaponController;

    public StudioEventEmitter counterSoundEvent;
    public GameObject counterFxPrefab;
    #endregion

    /// <summary>
    /// SyncVar hook, so it runs on clients whenever the buff flag changes. The activation effect
    /// spawns only on the rise, while the unlit objects are toggled both ways.
    /// </summary>
    void OnEclipseBuffActivatedChanged(bool oldValue, bool newValue)
    {
        if (newValue)
        {
            if (eclipseActivateFxPrefab != null)
                SpriteFx.Pool.Spawn(eclipseActivateFxPrefab, mainWeaponRenderer.transform.position);

            if (defaultStateUnlitObject != null)
                defaultStateUnlitObject.SetActive(false);
            if (eclipseStateUnlitObject != null)
                eclipseStateUnlitObject.SetActive(true);
        }
        else
        {
            if (defaultStateUnlitObject != null)
                defaultStateUnlitObject.SetActive(true);
            if (eclipseStateUnlitObject != null)
                eclipseStateUnlitObject.SetActive(false);
        }
    }


    /// <summary>
    /// Raised on the server after a counter, following the counter effect RPC.
    /// </summary>
    public event Action<DamageInstance> onCounter;
    public override bool CanCast
    {
        get
        {
            // Blocks casting only while attack is held in sheath attack mode (move set 1, or
            // sheath state with the blade sheathed) with no sheath or quick-draw animation running
            // and quick draw off. These are the conditions under which LateUpdate fires sheath
            // attacks.
            if (isAttackButtonDown && (attackMoveSet == 1 || (sheathStateEnabled && isBladeSheathed)) && 
                !isSheathAnimationRunning && !isQuickDrawAnimationRunning && !useQuickDraw)
                return false;
            else
                return true;
        }
    }


    /// <summary>
    /// While the blade is stuck, returns a new empty list on each call. In every other state
    /// returns null.
    /// </summary>
    public override List<CombatBehaviour> GetBasicAttackSharedTargetList(int idx)
    {
        if (useSheathHardening && isBladeStuck)
        {
            return new List<CombatBehaviour>();
        }

        return null;
    }

    /// <summary>
    /// Priority order: stuck-blade attacks, then dash-stack overheat attacks, then Eclipse attacks,
    /// then the base attacks. Each override applies only when its list is non-empty.
    /// </summary>
    public override NewWeaponFireData GetBasicAttack(int idx, string parameter)
    {
        if (useSheathHardening && isBladeStuck && stuckBladeAttack_FireDatas != null && stuckBladeAttack_FireDatas.Length > 0)
        {
            return stuckBladeAttack_FireDatas.SafeRandomAccess(idx);
        }

        if (dashStackCounter > 0 && basicAttack_Overheat_FireDatas != null && basicAttack_Overheat_FireDatas.Count > 0)
        {
            return basicAttack_Overheat_FireDatas.SafeRandomAccess(idx);
        }

        if (isEclipseBuffActivated || isEclipseAttackActivated)
        {
            if (eclipseBasicAttackFireDatas != null && eclipseBasicAttackFireDatas.Length > 0)
            {
                return eclipseBasicAttackFireDatas.SafeRandomAccess(idx);
            }
        }

        return base.GetBasicAttack(idx, parameter);
    }

    /// <summary>
    /// Enhanced dash data is chosen by the synced element. An element without a case falls through
    /// to the Eclipse and base choices.
    /// </summary>
    public override NewWeaponFireData GetDashAttack(int idx)
    {
        if (isEnhancedDashAttackActive)
        {
            switch (enhancedDashAttackElementalType)
            {
                case EDamageElementalType.Physical:
                    return enhancedDashAttackFireData_Physical;
                case EDamageElementalType.Fire:
                    return enhancedDashAttackFireData_Fire;
                case EDamageElementalType.Lightning:
                    return enhancedDashAttackFireData_Lightning;
                case EDamageElementalType.Ice:
                    return enhancedDashAttackFireData_Ice;
            }
        }

        if (isEclipseBuffActivated || isEclipseAttackActivated)
        {
            if (eclipseDashAttackFireDatas != null && eclipseDashAttackFireDatas.Length > 0)
            {
                return eclipseDashAttackFireDatas.SafeRandomAccess(idx);
            }
        }

        return base.GetDashAttack(idx);
    }

    /// <summary>
    /// The UI elements are instantiated as children of the weapon and only when their prefab is
    /// set. OnDestroy tears them down.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        if (hasKatanaGauge && katanaBarPrefab)
        {
            katanaBar = Instantiate(katanaBarPrefab, transform);
        }

        if (dashStackUIPrefab)
        {
            dashStackUI = Instantiate(dashStackUIPrefab, transform);
        }

        if (electricChargeUIPrefab)
        {
            electricChargeUI = Instantiate(electricChargeUIPrefab, transform);
        }
    }

    /// <summary>
    /// Destroys the UI objects created in Awake and nulls the references, so later checks see them
    /// as absent.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (katanaBar)
        {
            Destroy(katanaBar.gameObject);
            katanaBar = null;
        }

        if (dashStackUI)
        {
            Destroy(dashStackUI.gameObject);
            dashStackUI = null;
        }

        if (electricChargeUI)
        {
            Destroy(electricChargeUI.gameObject);
            electricChargeUI = null;
        }
    }

    /// <summary>
    /// Registers transition predicates on the 2D animators. The predicates read synced fields and
    /// triggers, so clients animate from replicated state without extra messages.
    /// </summary>
    private void Start()
    {
        if (katanaAnimator)
        {
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "SHEATH", new FSMTransitionCriteria(() =>  isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "SHEATH", new FSMTransitionCriteria(() =>  sheathAttackTrigger.IsTriggered())),
            };
            katanaAnimator.SetTransition(transitionList);
        }

        if (scabbardAnimator)
        {
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "SHEATH", new FSMTransitionCriteria(() =>  isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
            };
            scabbardAnimator.SetTransition(transitionList);
        }

        if (katanaHardeningAnimator)
        {
            // Picks SHEATH_OVER_n from the visual hardening level at the moment the blade is
            // sheathed. Only SHEATH_OVER_4 has exits for a level of 0, which leads back to SHEATH
            // or IDLE after the blade breaks free.
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "SHEATH_OVER_1", new FSMTransitionCriteria(() =>  isBladeSheathed && hardeningCount_Visual == 1)),
                new FSMTransitionMetadata("SHEATH_OVER_1", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH_OVER_1", "SHEATH_OVER_1", new FSMTransitionCriteria(() =>  sheathAttackTrigger_ForHardeingAnimator.IsTriggered())),

                new FSMTransitionMetadata("IDLE", "SHEATH_OVER_2", new FSMTransitionCriteria(() =>  isBladeSheathed && hardeningCount_Visual == 2)),
                new FSMTransitionMetadata("SHEATH_OVER_2", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH_OVER_2", "SHEATH_OVER_2", new FSMTransitionCriteria(() =>  sheathAttackTrigger_ForHardeingAnimator.IsTriggered())),

                new FSMTransitionMetadata("IDLE", "SHEATH_OVER_3", new FSMTransitionCriteria(() =>  isBladeSheathed && hardeningCount_Visual == 3)),
                new FSMTransitionMetadata("SHEATH_OVER_3", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH_OVER_3", "SHEATH_OVER_3", new FSMTransitionCriteria(() =>  sheathAttackTrigger_ForHardeingAnimator.IsTriggered())),

                new FSMTransitionMetadata("IDLE", "SHEATH_OVER_4", new FSMTransitionCriteria(() =>  isBladeSheathed && hardeningCount_Visual == 4)),
                new FSMTransitionMetadata("SHEATH_OVER_4", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH_OVER_4", "SHEATH_OVER_4", new FSMTransitionCriteria(() =>  sheathAttackTrigger_ForHardeingAnimator.IsTriggered())),

                new FSMTransitionMetadata("SHEATH_OVER_4", "SHEATH", new FSMTransitionCriteria(() =>  isBladeSheathed && hardeningCount_Visual == 0)),
                new FSMTransitionMetadata("SHEATH_OVER_4", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed && hardeningCount_Visual == 0)),

                new FSMTransitionMetadata("IDLE", "SHEATH", new FSMTransitionCriteria(() =>  isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "SHEATH", new FSMTransitionCriteria(() =>  sheathAttackTrigger_ForHardeingAnimator.IsTriggered())),
            };
            katanaHardeningAnimator.SetTransition(transitionList);
        }

        if (katanaHardeningScabbardAnimator)
        {
            // Advances one level at a time: OVER_n plays, then moves straight to OVER_n_IDLE. ANY
            // goes to SHEATH whenever the blade is sheathed, and drawing returns to the idle state
            // that matches the current level, or to IDLE at level 0.
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "OVER_1", new FSMTransitionCriteria(() =>  hardeningCount_Visual == 1)),
                new FSMTransitionMetadata("OVER_1", "OVER_1_IDLE", new FSMTransitionCriteria(() =>  true), true),
                new FSMTransitionMetadata("OVER_1_IDLE", "OVER_2", new FSMTransitionCriteria(() =>  hardeningCount_Visual == 2)),
                new FSMTransitionMetadata("OVER_2", "OVER_2_IDLE", new FSMTransitionCriteria(() =>  true), true),
                new FSMTransitionMetadata("OVER_2_IDLE", "OVER_3", new FSMTransitionCriteria(() =>  hardeningCount_Visual == 3)),
                new FSMTransitionMetadata("OVER_3", "OVER_3_IDLE", new FSMTransitionCriteria(() =>  true), true),
                new FSMTransitionMetadata("OVER_3_IDLE", "OVER_4", new FSMTransitionCriteria(() =>  hardeningCount_Visual == 4)),
                new FSMTransitionMetadata("OVER_4", "OVER_4_IDLE", new FSMTransitionCriteria(() =>  true), true),

                new FSMTransitionMetadata("ANY", "SHEATH", new FSMTransitionCriteria(() =>  isBladeSheathed)),
                new FSMTransitionMetadata("SHEATH", "OVER_1_IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed && hardeningCount_Visual==1)),
                new FSMTransitionMetadata("SHEATH", "OVER_2_IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed && hardeningCount_Visual==2)),
                new FSMTransitionMetadata("SHEATH", "OVER_3_IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed && hardeningCount_Visual==3)),
                new FSMTransitionMetadata("SHEATH", "OVER_4_IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed && hardeningCount_Visual==4)),
                new FSMTransitionMetadata("SHEATH", "IDLE", new FSMTransitionCriteria(() =>  !isBladeSheathed)),
            };
            katanaHardeningScabbardAnimator.SetTransition(transitionList);
        }

        if (katanaEnhancementAnimator)
        {
            // Shown during the Eclipse buff or an Eclipse-latched attack, so the effect outlasts
            // the buff until the current swing ends.
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "ENHANCEMENT", new FSMTransitionCriteria(() =>  isEclipseBuffActivated || isEclipseAttackActivated)),
                new FSMTransitionMetadata("ENHANCEMENT", "IDLE", new FSMTransitionCriteria(() =>  !isEclipseBuffActivated && !isEclipseAttackActivated)),
            };
            katanaEnhancementAnimator.SetTransition(transitionList);
        }

        if (eclipseActivateAnimator)
        {
            var transitionList = new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "ENHANCEMENT", new FSMTransitionCriteria(() =>  isEclipseBuffActivated)),
                new FSMTransitionMetadata("ENHANCEMENT", "IDLE", new FSMTransitionCriteria(() =>  !isEclipseBuffActivated)),
            };
            eclipseActivateAnimator.SetTransition(transitionList);
        }
    }

    /// <summary>
    /// The server block runs the stateful simulation. The client block only positions UI and
    /// mirrors the synced gauge.
    /// </summary>
    private void Update()
    {
        if (isServer)
        {
            if (isAttackInputLocked && attackInputLockTimer.Update(Time.deltaTime)) //공격 입력 차단 상태일 때
            {
                isAttackInputLocked = false;
            }

            if (hasKatanaGauge)
            {
                // While sheathed, the gauge fills at autoFillOnSheathSpeed per second once the
                // auto-fill delay has passed. Resetting the disappear delay keeps the gauge from
                // draining while it fills.
                if (useAutoFillOnSheath && isBladeSheathed)
                {
                    if (autoFillDelayTimer.Update(Time.deltaTime))
                    {
                        currentKatanaGauge += autoFillOnSheathSpeed * Time.deltaTime;
                        if (currentKatanaGauge > 1F)
                            currentKatanaGauge = 1F;

                        katanaGaugeDisappearDelayTimer.Ratio = 0F;
                    }
                }

                // Drains only after the disappear delay has elapsed since the last fill. With
                // speed 0.1, a full gauge empties over 10 seconds once the delay ends.
                if (currentKatanaGauge > 0F && katanaGaugeDisappearDelayTimer.Update(Time.deltaTime))
                {
                    currentKatanaGauge -= katanaGaugeDisappearSpeed * Time.deltaTime;
                    if (currentKatanaGauge < 0F)
                        currentKatanaGauge = 0F;
                }

                var shortValue = (short)(currentKatanaGauge * 10);
                if (shortValue != clientSideKatanaGauge)
                {
                    clientSideKatanaGauge = shortValue;
                }

                // The host reads the exact server gauge. Remote clients use the synced tenths
                // further down.
                katanaBar.gaugeRatio = currentKatanaGauge;
            }

            if (useNanmu && isNanmuActive)
            {
                Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaNanmu", nanmuEndTimer.Ratio);
                var delta = Time.deltaTime;
                // The buff-duration stat stretches time. With BuffDuration 50 the factor is 1.5,
                // so the default 8-second timer lasts 12 seconds.
                var durationPercent = 1F + Networkowner.unitAvatar.GetCustomStat(ECustomStat.BuffDuration) / 100F;
                if (nanmuEndTimer.Update(delta / durationPercent))
                {
                    isNanmuActive = false;

                    // When Nanmu ends, the combo index and attack move set return to their
                    // defaults.
                    finalComboIdx = 2;
                    attackMoveSet = 0;
                    SetAttackMoveSet(0);

                    Networkowner.unitAvatar.DestroyEffectHUD("KatanaNanmu");
                }
            }

            if (isEclipseBuffActivated)
            {
                Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaEclipse", eclipseBuffTimer.Ratio);
                if (eclipseBuffTimer.Update(Time.deltaTime))
                {
                    isEclipseBuffActivated = false;

                    // The same per-sword bonus is subtracted. For example, 3 swords at 10 each
                    // removes 30 FinalWeaponDamage, matching what activation added.
                    var perSwordDamageBonusValue = KeywordDatabase.GetConstValue("katanaEclipseDamageBonusByConsumeSwordCount");
                    Networkowner.unitAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, -consumedSwordCount * perSwordDamageBonusValue);

                    Networkowner.unitAvatar.DestroyEffectHUD("KatanaEclipse");
                    consumedSwordCount = 0;

                    finalComboIdx = 2;
                    attackMoveSet = 0;
                    SetAttackMoveSet(0);

                    // Cancelling clears sheath state and pending input, so no action started under
                    // Eclipse carries over.
                    CancelWeaponAction();
                }
            }


            // 칼집 경화도 증가
            if(useSheathHardening)
            {
                // Hardening grows only while the blade is drawn and no sheath animation is
                // running. While stuck, the HUD shows empty.
                if (!isBladeStuck)
                {
                    var maxhardeningCount = KeywordDatabase.GetConstValue("katanaSheathHardeningMaxCount");

                    if(!isBladeSheathed && !isSheathAnimationRunning)
                    {
                        if(hardeningCount < maxhardeningCount)
                        {
                            // The constant is stored in tenths of a second: a value of 30 means
                            // one hardening level every 3 seconds.
                            var hardeningMax = KeywordDatabase.GetConstValue("katanaSheathHardeningTimer_div10") * 0.1F;
                            hardeningTimer += Time.deltaTime;
                            if(hardeningTimer >= hardeningMax)
                            {
                                hardeningTimer = 0F;
                                // Goes through SetSheathHardeningCounter so the DamageReduction
                                // bonus moves with the level.
                                SetSheathHardeningCounter(hardeningCount + 1);
                            }

                            if(hardeningCount == maxhardeningCount)
                            {
                                Networkowner.unitAvatar.SetEffectHUDFlash("KatanaSheathHardening");
                            }

                            // The HUD fill counts down from 1 to 0 as the next level approaches.
                            var hardness = hardeningTimer / hardeningMax; // 단단해진 정도를 시간 기준으로 계산
                            Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaSheathHardening", 1F - hardness);
                        }
                        else
                        {
                            Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaSheathHardening", 0F);
                        }
                    }
                    else
                    {
                        // While sheathed or animating, the timer pauses and the HUD shows full.
                        Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaSheathHardening", 1F);
                    }

                    // Maps the logical level onto 0 to 4. With a maximum of 10: 3 gives floor(1.2)
                    // = 1, 5 gives 2, 9 gives floor(3.6) = 3, and 10 gives 4.
                    hardeningCount_Visual = hardeningCount >= maxhardeningCount ? 4 : Mathf.FloorToInt(hardeningCount * 4f / maxhardeningCount);
                }
                else
                {
                    Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaSheathHardening", 0F);
                }
            }
            else
            {
                // Turning hardening off drops any partial progress toward the next level.
                hardeningTimer = 0F;
            }



            // 추가 베기
            if (nanmuExtraSwingTimers.Count > 0)
            {
                var currentAttackSpeed = Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED");
                // Attack speed shortens the countdowns. ATTACKSPEED 50 makes them run 1.5 times as
                // fast, so a 0.5-second delay fires after about 0.33 seconds.
                float duration = (1F + currentAttackSpeed / 100F);
                for (int i = 0; i < nanmuExtraSwingTimers.Count; i++)
                {
                    nanmuExtraSwingTimers[i] -= Time.deltaTime * duration;
                    if (nanmuExtraSwingTimers[i] <= 0F)
                    {
                        var direction = Networkowner.attackDirection;
                        // Fires in the current attack direction from the swing point, cycling
                        // through the extra-swing fire data by count.
                        var idx = nanmuExtraSwingCount % nanmuExtraSwingFireDatas.Length;

                        CreateBasicAttackProjectileFullyManual(nanmuExtraSwingFireDatas[idx], 0, Networkowner.shoulder.swingPoint.position, direction);

                        RpcCreateNanmuExtraSwingFx(idx);
                        nanmuExtraSwingCount++;

                        // Removing the entry and stepping i back keeps the loop from skipping the
                        // element that shifts into this slot.
                        nanmuExtraSwingTimers.RemoveAt(i);
                        i--;
                    }
                }
            }

            // dash stack counter
            if (dashStackCounter > 0)
            {
                // Adds the fixed attack speed once when stacks first appear, and removes it once
                // when they reach zero. The flag prevents repeated adds.
                if (!isActivatedFixedAttackSpeed)
                {
                    isActivatedFixedAttackSpeed = true;
                    Networkowner.unitAvatar.AddCustomStatUnsafe("FIXEDATTACKSPEED", dashStackFixedAttackSpeed);
                }
            }
            else if (dashStackCounter <= 0 && isActivatedFixedAttackSpeed)
            {
                isActivatedFixedAttackSpeed = false;
                Networkowner.unitAvatar.AddCustomStatUnsafe("FIXEDATTACKSPEED", -dashStackFixedAttackSpeed);
            }


            // electirc charge stack counter
            if (electricChargeStackCount > 0 && electricChargeStackCount >= electricChargeIssenCost)
                isElectricChargeIssenAttack = true;
            else
                isElectricChargeIssenAttack = false;

            isElectricChargeStackCountChangedCurrentFrame = false;
        }


        // UI follows the owner only on the owning client. The gauge bar for anyone else is parked
        // off-screen at x = -1000.
        if (isClient)
        {
            if (electricChargeUI)
            {
                if (Networkowner && Networkowner.isOwned)
                {
                    electricChargeUI.transform.position = Networkowner.transform.position;
                }
            }

            if (dashStackUI)
            {
                if (Networkowner && Networkowner.isOwned)
                {
                    dashStackUI.transform.position = Networkowner.transform.position;
                }
            }

            if (hasKatanaGauge)
            {
                if (katanaBar && Networkowner && Networkowner.isOwned)
                {
                    katanaBar.transform.position = Networkowner.transform.position;
                }
                else
                {
                    katanaBar.transform.position = new Vector3(-1000F, 0F);
                }

                if (!isServer)
                {
                    // Remote clients show the synced tenths, so the bar moves in steps of 0.1.
                    katanaBar.gaugeRatio = clientSideKatanaGauge * 0.1F;
                }
            }
        }
    }

    private void LateUpdate()
    {
        if (isServer)
        {
            // While Issen is castable, the sheath timer runs
            // electricChargeIssenAttackSpeedMultiplier times faster. With 3, a 0.75-second sheath
            // interval passes in 0.25 seconds.
            var isElectricChargeIssenCastable = electricChargeStackCount >= electricChargeIssenCost;

            if (isElectricChargeIssenCastable)
            {
                sheathAttackTimer.AddTimer(Time.deltaTime * electricChargeIssenAttackSpeedMultiplier);
            }
            else
            {
                sheathAttackTimer.AddTimer(Time.deltaTime);
            }

            // Pending sheath or quick-draw reservations take precedence over a held button. A dead
            // owner fires nothing.
            if (isAttackButtonDown && !isSheathInputReserved && !isQuickDrawInputReserved && !Networkowner.unitAvatar.IsDead)
            {
                if (sheathStateEnabled || attackMoveSet == 1)
                {
                    // Sheath attacks need the blade sheathed, or move set 1, and no sheath or
                    // quick-draw animation running.
                    if ((isBladeSheathed || attackMoveSet == 1) && !isSheathAnimationRunning && !isQuickDrawAnimationRunning)
                    {
                        if (!useQuickDraw)
                        {
                            // A stuck blade turns held attack into ordinary attack triggers, which
                            // GetBasicAttack maps to stuck-blade fire data.
                            if (useSheathHardening && isBladeStuck)
                            {
                                if (Networkowner.currentWeaponSwing == -1 && !Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase) && !isDashAttackInputCurrentFrame && Networkowner.unitAvatar.CanMove && Networkowner.unitAvatar.blockMoveByInput <= 0)
                                {
                                    Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
                                    Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
                                }
                            }
                            else
                            {
                                if (!isAttackInputLocked)
                                {
                                    if (sheathAttackTimer.Update())
                                    {
                                        // MP must cover SpecialAttackCost even when nothing will
                                        // be spent later, for example when Issen is castable
                                        // outside move set 1. Returning here also skips the
                                        // per-frame resets at the end of LateUpdate for this
                                        // frame.
                                        if (!CheckSpecialAttackAvailable(SpecialAttackCost, out var actualCost)) return;


                                        var delta = sheathAttackTime;

                                        bool isRange = false;
                                        if (Networkowner.unitAvatar.GetCustomStatUnsafe("RANGESHEATH") > 0)
                                        {
                                            isRange = true;
                                        }

                                        bool isEvasion = false;
                                        if (Networkowner.unitAvatar.GetCustomStatUnsafe("EVASIONSHEATH") > 0)
                                        {
                                            isEvasion = true;
                                        }

                                        // SPEEDSHEATH shortens the next interval by attack speed:
                                        // ATTACKSPEED 50 gives 0.75 / 1.5 = 0.5 seconds; in move
                                        // set 1, 50 × 1.8 = 90 gives 0.75 / 1.9 ≈ 0.39 seconds. At
                                        // -100 or below the divisor would be zero or negative, so
                                        // the interval is set very long instead.
                                        if (Networkowner.unitAvatar.GetCustomStatUnsafe("SPEEDSHEATH") > 0)
                                        {
                                            float currentAttackSpeed = Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED");
                                            if (currentAttackSpeed > -100F)
                                            {
                                                if(attackMoveSet == 1)
                                                {
                                                    currentAttackSpeed *= 1.8f;
                                                }

                                                float duration = (1F + currentAttackSpeed / 100F);
                                                sheathAttackTimer.time = delta / duration;
                                            }
                                            else
                                            {
                                                //엄청 늦음
                                                sheathAttackTimer.time = 999999F;
                                            }
                                        }
                                        else
                                        {
                                            sheathAttackTimer.time = delta;
                                        }


                                        // Move set 1 and a castable Issen cost no MP. Otherwise
                                        // SpecialAttackCost is spent.
                                        var cost = SpecialAttackCost;
                                        if(attackMoveSet == 1)
                                        {
                                            cost = 0;
                                        }

                                        if (isElectricChargeIssenCastable)
                                        {
                                            cost = 0;
                                        }
                                        if (cost > 0)
                                        {
                                            Networkowner.unitAvatar.UseMp(cost);
                                        }

                                        // 처리
                                        Networkowner.SetAttackDirection(Networkowner.aimedPositionClientside);

                                        // Range sheath attacks spawn at the aimed position instead
                                        // of the shoulder swing point.
                                        Vector3 swingPosition;
                                        if (isRange)
                                        {
                                            swingPosition = Networkowner.aimedPositionClientside;
                                        }
                                        else
                                        {
                                            swingPosition = Networkowner.shoulder.swingPoint.position;
                                        }

                                        Vector3 direction = Networkowner.attackDirection; // getDirection mouse position

                                        var idx = sheathAttackCount % 2; // default idx
                                        sheathAttackCount++;

                                        // EVASIONSHEATH converts evasion in steps of 200: EVASION
                                        // 450 gives (int)2.25 = 2.
                                        int evasionValue = isEvasion ? (int)(Networkowner.unitAvatar.GetCustomStatUnsafe("EVASION") / 200F) : 0;

                                        int additionalDamage = 0;
                                        // Issen bonus damage: ELECTRICSTACK 1 gives 3 stacks, and
                                        // LightningDamage 20 gives 3 × 10 = 30 extra damage.
                                        if (isElectricChargeIssenCastable)
                                        {
                                            var stack = 2 + Networkowner.unitAvatar.GetCustomStatUnsafe("ELECTRICSTACK");
                                            var lightingDamage = Networkowner.unitAvatar.GetCustomStat(ECustomStat.LightningDamage);
                                            additionalDamage = (int)(stack * (lightingDamage * 0.5f));
                                        }


                                        // The begin and end animation calls bracket the projectile
                                        // creation.
                                        Networkowner.BeginSpecialAttackAnimationFullyManual(idx);
                                        CreateSpecialAttackProjectile(idx: idx, position: swingPosition, aimedDelta: direction, null, 1F, additionalDamage, evasionValue, actualCost);
                                        Networkowner.EndAttackAnimationFullyManual();

                                        // fx 만들기
                                        float angle = swingPosition.GetAngleFromVector2D(swingPosition + Networkowner.attackDirection);

                                        RpcCreateSpecialAttackFx(idx, swingPosition, angle);
                                        if (isRange)
                                        {
                                            // The extra swing effect appears at the shoulder,
                                            // flipped by the sign of the horizontal direction.
                                            RpcCreateRangeAttackSwingFx(Networkowner.shoulder.swingPoint.position, (int)angle, (int)Mathf.Sign(direction.x));
                                        }

                                        Networkowner.OnSpecialAttackSwing?.Invoke(idx);
                                    }
                                }
                            }
                        }
                        else //quick draw
                        {
                            StartQuickDraw();
                        }
                    }
                }
                else
                {
                    // Outside sheath mode, holding attack sends the normal attack trigger only
                    // when no swing, dash-attack buffer, guard or movement block is active.
                    if (!isSheathAnimationRunning && Networkowner.currentWeaponSwing == -1 && !Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase) && !Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash) && !isDashAttackInputCurrentFrame && Networkowner.unitAvatar.CanMove && Networkowner.unitAvatar.blockMoveByInput <= 0)
                    {
                        Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
                        Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
                    }
                }
            }
            else if (isSheathInputReserved || isQuickDrawInputReserved) // input reserved
            {
                // Reservations wait until both animations finish. A sheath reservation re-enters
                // guard facing the current scale direction. A quick-draw reservation fires only if
                // the blade is still sheathed, and is dropped either way.
                if (!isSheathAnimationRunning && !isQuickDrawAnimationRunning)
                {
                    if (isSheathInputReserved)
                    {
                        Networkowner.NetworkattackDirection = new Vector3(Networkowner.transform.localScale.x, 0F, 0F);
                        Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, true);
                        Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
                        isSheathInputReserved = false;
                    }
                    else if (isQuickDrawInputReserved)
                    {
                        if(sheathStateEnabled && isBladeSheathed)
                        {
                            StartQuickDraw();
                        }
                        isQuickDrawInputReserved = false;
                    }
                }
            }
            else if (smashAttackRequest && Networkowner.currentWeaponSwing == -1)
            {
                // The parry trigger is sent only if MP suffices. The request clears even when it
                // fails.
                if (CheckSpecialAttackAvailable(SpecialAttackCost, out var actualCost))
                {
                    Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(actualCost);
                    Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.ParryHash);
                }
                smashAttackRequest = false; //무사태세 종료
            }

            // Clears the per-frame input and gauge-fill guards for the next frame.
            isDashAttackInputCurrentFrame = false;
            isFilledGaugeCurrentFrame = false;
        }
    }

    /// <summary>
    /// Without hardening, move set 1 keeps the blade sheathed. With hardening, a stuck blade keeps
    /// both sheath flags, so a cancel cannot unstick it. All sheath and quick-draw animation flags
    /// and reservations are always cleared.
    /// </summary>
    public override void CancelWeaponAction()
    {
        base.CancelWeaponAction();

        if (!useSheathHardening)
        {
            if (attackMoveSet != 1)
            {
                isBladeSheathed = false;
            }

            if (sheathStateEnabled)
            {
                sheathStateEnabled = false;
            }
        }
        else
        {
            if (!isBladeStuck)
            {
                isBladeSheathed = false;
                sheathStateEnabled = false;
            }
        }
        isAttackButtonDown = false;

        isSheathAnimationRunning = false;
        isQuickDrawAnimationRunning = false;
        isSheathInputReserved = false;
        isQuickDrawInputReserved = false;
        isWaitQuickDrawAnimation = false;

        if (useQuickDraw)
        {
            Networkowner.animator.ResetTrigger("QuickDraw");
        }
    }
    public override void AttackButtonDown(int dashAttack)
    {
        base.AttackButtonDown(dashAttack);

        isAttackButtonDown = true;


        // With quick draw, pressing attack in sheath state only reserves the draw. LateUpdate
        // performs it once animations allow.
        if (sheathStateEnabled && useQuickDraw)
        {
            isQuickDrawInputReserved = true;
            return;
        }

        // Sheath states, move set 1 and the input lock all block the ordinary attack and dash
        // attack triggers here, since LateUpdate handles those cases.
        if (sheathStateEnabled || isSheathAnimationRunning || isSheathInputReserved || attackMoveSet == 1 || isAttackInputLocked) return;
        // A dash attack needs a dash input, no dash-attack buffer already open and a dash attack
        // available. A stuck blade refuses it.
        if (dashAttack > 0 && !Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase) && isDashAttackAvailable >= 1)
        {
            if (useSheathHardening && isBladeStuck)
            {
                return;
            }

            isDashAttackInputCurrentFrame = true;

            Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
        }
        else if (Networkowner.currentWeaponSwing == -1 || Networkowner.allowedInputBufferName.Equals("ATTACK", StringComparison.OrdinalIgnoreCase))
        {
            Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
        }
    }

    public override void AttackButtonUp()
    {
        base.AttackButtonUp();

        isAttackButtonDown = false;
    }

    /// <summary>
    /// The sheath action type decides the button's meaning: Deflecting sends the sweep trigger,
    /// Eclipse consumes flame swords, and Sheath toggles guard.
    /// </summary>
    public override void SubAttackButtonDown()
    {
        base.SubAttackButtonDown();

        if (attackMoveSet == 1 || isAttackInputLocked) return;
        if (sheathActionType == ESheathActionType.Deflecting)
        {
            // Deflecting only checks MP here. StartSpecialAttackAnimation spends it when the
            // deflect animation begins.
            if (!CheckSpecialAttackAvailable(SpecialAttackCost, out var actualCost)) return;
            Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(actualCost);
            Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
        }
        else if (sheathActionType == ESheathActionType.Eclipse)
        {
            if (isEclipseBuffActivated) return;

            if (Networkowner != null && Networkowner.unitAvatar != null)
            {
                bool isNoFlameSwordEffect = true;
                var comboEffect = Networkowner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
                if(comboEffect != null && comboEffect.isEnabled)
                {
                    var flamseSwordEffect = comboEffect as ComboEffect_FlameSword;
                    if (flamseSwordEffect != null && flamseSwordEffect.currentSword > 0)
                    {
                        // Consumes up to the limit: 5 swords with a limit of 3 uses 3, and the
                        // Eclipse bonus scales with that count.
                        var consumeSwordCountLimit = KeywordDatabase.GetConstValue("katanaConsumeSwordCountLimit");
                        var cost = Mathf.Min(flamseSwordEffect.currentSword, consumeSwordCountLimit);
                        if (flamseSwordEffect.UseSword(cost))
                        {
                            isNoFlameSwordEffect = false;

                            var durationPercent = 1F + Networkowner.unitAvatar.GetCustomStat(ECustomStat.BuffDuration) / 100F;
                            // The buff length is stretched by BuffDuration: a 10-second base with
                            // BuffDuration 20 lasts 12 seconds.
                            var buffDuration = KeywordDatabase.GetConstValue("katanaEclipseBuffTime") * durationPercent;
                            eclipseBuffTimer.time = buffDuration;
                            eclipseBuffTimer.Ratio = 0F;
                            consumedSwordCount = cost;
                            isEclipseBuffActivated = true;

                            Networkowner.unitAvatar.CreateEffectHUD(eclipseBuffId, "KatanaEclipse");
                            Networkowner.unitAvatar.SetEffectHUDValue("KatanaEclipse", consumedSwordCount.ToString());
                            var perSwordDamageBonusValue = KeywordDatabase.GetConstValue("katanaEclipseDamageBonusByConsumeSwordCount");
                            Networkowner.unitAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, consumedSwordCount * perSwordDamageBonusValue);


                            // Eclipse switches to move set 3 and combo index 4 until Update's
                            // expiry restores them.
                            finalComboIdx = 4;
                            attackMoveSet = 3;
                            SetAttackMoveSet(3);

                            CancelWeaponAction();
                        }
                    }
                }

                // With no client connection the warning shows locally. Otherwise it is sent only
                // to the owning client.
                if(isNoFlameSwordEffect)
                {
                    if (connectionToClient == null)
                    {
                        LocalNoFlameSwordWarning();
                    }
                    else
                    {
                        TargetNoFlameSwordWarning(connectionToClient);
                    }
                }
            }

            return;
        }

        if (useSheathHardening && isBladeStuck)
        {
            return;
        }

        // Toggles guard when no sheath, cast or quick-draw animation is active. Entering guard
        // faces along the scale direction and drops a buffered attack trigger, while leaving it
        // aims at the cursor.
        if (!isSheathAnimationRunning && !Networkowner.IsCastAnimationRunning && !isWaitQuickDrawAnimation && !isQuickDrawAnimationRunning)
        {
            var guardState = Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash);
            if (!guardState)
            {
                Networkowner.NetworkattackDirection = new Vector3(Networkowner.transform.localScale.x, 0F, 0F);
            }
            else
            {
                Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
            }
            Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, !guardState);

            if (!guardState)
            {
                Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
            }
        }

        // A press during a quick-draw sheath animation is kept and replayed by LateUpdate as guard
        // entry.
        if (isSheathAnimationRunning)
        {
            if (isQuickDrawAnimationRunning || isWaitQuickDrawAnimation)
                isSheathInputReserved = true;
        }
    }

    /// <summary>
    /// Move set 1 makes the cost zero. Otherwise the full cost must not exceed current MP, and a
    /// "Low MP!" popup appears locally or on the owning client.
    /// </summary>
    bool CheckSpecialAttackAvailable(int cost, out int actualCost)
    {
        //패링시 기력 소모 안함
        var costRatio = 1f;
        if(attackMoveSet == 1)
        {
            costRatio = 0f;
        }
        actualCost = (int)(cost * costRatio);

        if (Networkowner.unitAvatar.MP < actualCost)
        {
            if (connectionToClient == null)
            {
                UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
            }
            else
            {
                TargetMpWarning(connectionToClient);
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs on the owning client only.
    /// </summary>
    [TargetRpc]
    void TargetNoFlameSwordWarning(NetworkConnectionToClient conn)
    {
        LocalNoFlameSwordWarning();
    }
    /// <summary>
    /// Spawns an orange warning popup at a random offset within one unit of the owner.
    /// </summary>
    void LocalNoFlameSwordWarning()
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle).SetDamage("No <sprite=\"Keyword\" name=FlameSword>!", new Color(0.7F, 0.25F, 0F));
    }

    public override void SubAttackButtonUp()
    {
        base.SubAttackButtonUp();
    }

    public override void ReloadButtonDown()
    {
        base.ReloadButtonDown();
    }

    public override void StartSpecialAttackAnimation(int idx)
    {
        base.StartSpecialAttackAnimation(idx);

        // Index 9999 takes the deflect path: an optional DEFLECTINGICE swing, the MP spend and a
        // short parry invincibility, then the buffered attack trigger is dropped.
        if (idx == 9999)
        {
            var cost = SpecialAttackCost;
            if (Networkowner.unitAvatar.GetCustomStatUnsafe("DEFLECTINGICE") > 0)
            {
                Networkowner.CreateSpecialAttackSwingFullyManual(deflectingIceData, Networkowner.transform.position, Networkowner.attackDirection, null, 1F, 0, 0, cost);
            }

            Networkowner.unitAvatar.UseMp(cost);
            Networkowner.StartParryInvincible(DefaultDeflectingInvincibleTime);

            Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
        }
    }

    [TargetRpc]
    void TargetMpWarning(NetworkConnectionToClient conn)
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
    }

    /// <summary>
    /// Receives animation event messages on the server and turns them into sheath state changes.
    /// "BeginSmashReady" does nothing.
    /// </summary>
    protected override void OnServerReceivedMessage(string message)
    {
        base.OnServerReceivedMessage(message);
        if (message == "BeginSmashReady")
        {
        }
        else if (message == "EndSmashReady")
        {
            smashAttackRequest = false;
        }
        else if (message == "StartSheath")
        {
            if (!sheathStateEnabled)
            {
                sheathStateEnabled = true;
                // KATANAGHOSTCOUNTER makes entry invincibility 1.5 times longer: 0.125 seconds
                // becomes 0.1875 seconds.
                if (Networkowner.unitAvatar.GetCustomStatUnsafe("KATANAGHOSTCOUNTER") > 0)
                {
                    Networkowner.StartFuryInvincible(1F / 8F * 1.5F);
                }
                else
                {
                    Networkowner.StartFuryInvincible(1F / 8F);
                }
            }
        }
        else if (message == "StopSheath" || message == "StopSheath_QuickDraw")
        {
            if (sheathStateEnabled)
            {
                sheathStateEnabled = false;
            }

            // Only a plain "StopSheath" grants invincibility and plays the end sound. The
            // quick-draw variant just unsheathes.
            if (isBladeSheathed)
            {
                if (message == "StopSheath")
                {
                    if (Networkowner.unitAvatar.GetCustomStatUnsafe("KATANAGHOSTCOUNTER") > 0)
                    {
                        Networkowner.StartFuryInvincible(1F / 8F * 1.5F);
                    }
                    else
                    {
                        Networkowner.StartFuryInvincible(1F / 8F);
                    }
                }
                isBladeSheathed = false;
            }

            if (message == "StopSheath")
            {
                RpcPlaySheathEndSound();
            }
        }
        else if (message == "StartBladeSheath")
        {
            if (!isBladeSheathed)
            {
                isBladeSheathed = true;

                // Sheathing at maximum hardening sticks the blade: the stuck counter restarts,
                // combo index 1 is used, and the animator is held in always-sheath.
                if (useSheathHardening && !isBladeStuck)
                {
                    var maxhardeningCount = KeywordDatabase.GetConstValue("katanaSheathHardeningMaxCount");
                    if (hardeningCount >= maxhardeningCount)
                    {
                        isBladeStuck = true;
                        stuckBladeAttackCounter = 0;
                        finalComboIdx = 1;
                        Networkowner.SetAnimationBool(AnimHashContainer.Instance.AlwaysSheathHash, true);
                    }
                }
            }

            // The sheath sound plays on every "StartBladeSheath", even when the blade was already
            // sheathed.
            RpcPlaySheathSound();
        }
        else if (message == "StartSheathAnimation" || message == "StartSheathAnimation_QuickDraw")
        {
            if (!isSheathAnimationRunning) isSheathAnimationRunning = true;

            // The quick-draw variant also ends the wait that StartQuickDraw began.
            if (message == "StartSheathAnimation_QuickDraw")
            {
                isQuickDrawAnimationRunning = true;
                isWaitQuickDrawAnimation = false;
            }
        }
        else if (message == "StopSheathAnimation")
        {
            // Ending the sheath animation also ends any quick-draw animation, which releases
            // reservations in LateUpdate.
            if (isSheathAnimationRunning) isSheathAnimationRunning = false;

            isQuickDrawAnimationRunning = false;
        }
    }

    [ClientRpc]
    void RpcPlaySheathSound()
    {
        if (sheathSoundEvent)
        {
            sheathSoundEvent.Play();
        }
    }

    [ClientRpc]
    void RpcPlaySheathEndSound()
    {
        if (sheathEndSoundEvent)
        {
            sheathEndSoundEvent.Play();
        }
    }

    [ClientRpc]
    void RpcCreateSpecialAttackFx(int idx, Vector3 position, float angle)
    {
        Vector3 rotation = new Vector3(0F, 0F, angle);
        CreateSpecialSwingFx(idx, position, rotation);

        // Sets both triggers on every client, so the katana and hardening animators replay their
        // sheath state for this attack.
        sheathAttackTrigger.SetValue(true);
        sheathAttackTrigger_ForHardeingAnimator.SetValue(true);
    }

    void OnCounter(DamageInstance damage)
    {
        // Counter effects and the onCounter event fire only on the server.
        if (isServer)
        {
            RpcCreateCounterFx();
            onCounter?.Invoke(damage);
        }
    }

    [ClientRpc]
    void RpcCreateCounterFx()
    {
        if (counterFxPrefab)
        {
            SpriteFx.Pool.Spawn(counterFxPrefab, Networkowner.transform.position);
        }

        if (counterSoundEvent)
        {
            counterSoundEvent.Play();
        }
    }


    /// <summary>
    /// Unsubscribes from the previous controller and, on the server, reverts its stat bonuses,
    /// stacks, Eclipse and hardening. Then it subscribes the same handlers to the new controller.
    /// Cleanup runs only when a previous controller exists.
    /// </summary>
    protected override void OnInitialized(WeaponControllerSimple controller)
    {
        if (weaponController)
        {
            weaponController.unitAvatar.OnDashServerside -= OnBeginDashServerside;
            weaponController.unitAvatar.OnCounter -= OnCounter;
            weaponController.unitAvatar.OnAttackUnitBeforeOperation -= this.OnAttackUnitBeforeOperation;
            weaponController.OnBasicAttack -= this.OnBasicAttack; // RemoveListener
            weaponController.OnDashAttack -= this.OnDashAttack; // RemoveListener
            weaponController.OnBaisAttackSwing -= this.OnBaisAttackSwing;

            if (weaponController.unitAvatar.TryGetComponent<SkillController>(out SkillController skillController))
            {
                skillController.OnBeginCastMagicServerside -= this.OnBeginCastMagicServerside;
                skillController.OnEndCastMagicServerside -= this.OnEndCastMagicServerside;
                skillController.OnCreateMagicServerside -= this.OnCreateMagicServerside;
            }


            if (isServer)
            {
                Networkowner.SetAnimationBool(AnimHashContainer.Instance.AlwaysSheathHash, false);

                if (isActivatedFixedAttackSpeed)
                {
                    isActivatedFixedAttackSpeed = false;
                    Networkowner.unitAvatar.AddCustomStatUnsafe("FIXEDATTACKSPEED", -dashStackFixedAttackSpeed);
                }
                dashStackCounter = 0;

                if (isMagicDamageEnhancementActive)
                {
                    Networkowner.unitAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -magicDamageEnhancementValue);
                    isMagicDamageEnhancementActive = false;
                }

                if (isEclipseBuffActivated)
                {
                    isEclipseBuffActivated = false;

                    var perSwordDamageBonusValue = KeywordDatabase.GetConstValue("katanaEclipseDamageBonusByConsumeSwordCount");
                    Networkowner.unitAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, -consumedSwordCount * perSwordDamageBonusValue);

                    Networkowner.unitAvatar.DestroyEffectHUD("KatanaEclipse");
                    consumedSwordCount = 0;
                }

                if (useSheathHardening)
                {
                    if (hardeningCount > 0)
                    {
                        // Setting the level to 0 also removes the whole DamageReduction bonus.
                        SetSheathHardeningCounter(0);
                    }

                    Networkowner.unitAvatar.DestroyEffectHUD("KatanaSheathHardening");
                }
            }
        }
        weaponController = controller;

        if (weaponController)
        {
            weaponController.unitAvatar.OnDashServerside += OnBeginDashServerside;
            weaponController.unitAvatar.OnCounter += OnCounter;
            weaponController.unitAvatar.OnAttackUnitBeforeOperation += this.OnAttackUnitBeforeOperation;
            weaponController.OnBasicAttack += this.OnBasicAttack; // AddListener
            weaponController.OnDashAttack += this.OnDashAttack; // AddListener
            weaponController.OnBaisAttackSwing += this.OnBaisAttackSwing;

            if (weaponController.unitAvatar.TryGetComponent<SkillController>(out SkillController skillController))
            {
                skillController.OnBeginCastMagicServerside += this.OnBeginCastMagicServerside;
                skillController.OnEndCastMagicServerside += this.OnEndCastMagicServerside;
                skillController.OnCreateMagicServerside += this.OnCreateMagicServerside;
            }

            // Creates the hardening HUD that Update then fills every frame.
            if (useSheathHardening)
            {
                Networkowner.unitAvatar.CreateEffectHUD(sheathHardeningBuffId, "KatanaSheathHardening");
            }
        }
    }

    /// <summary>
    /// Removes the fixed attack speed and the buff HUDs and zeroes the stacks when the server
    /// stops. The avatar check guards the stat and HUD calls.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();

        if (Networkowner.unitAvatar)
        {
            if (isActivatedFixedAttackSpeed)
            {
                isActivatedFixedAttackSpeed = false;
                Networkowner.unitAvatar.AddCustomStatUnsafe("FIXEDATTACKSPEED", -dashStackFixedAttackSpeed);
            }
            Networkowner.unitAvatar.DestroyEffectHUD("KatanaDashStack");
            Networkowner.unitAvatar.DestroyEffectHUD("KatanaNanmu");
            Networkowner.unitAvatar.DestroyEffectHUD("KatanaElectricCharge");
        }
        dashStackCounter = 0;
        electricChargeStackCount = 0;
    }

    /// <summary>
    /// Detaches from the avatar, skill controller and owner events, provided the owner still
    /// exists.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Networkowner)
        {
            if (Networkowner.unitAvatar)
            {
                Networkowner.unitAvatar.OnDashServerside -= OnBeginDashServerside;
                Networkowner.unitAvatar.OnCounter -= OnCounter;
                Networkowner.unitAvatar.OnAttackUnitBeforeOperation -= this.OnAttackUnitBeforeOperation;

                if (Networkowner.unitAvatar.TryGetComponent<SkillController>(out SkillController skillController))
                {
                    skillController.OnBeginCastMagicServerside -= this.OnBeginCastMagicServerside;
                    skillController.OnEndCastMagicServerside -= this.OnEndCastMagicServerside;
                    skillController.OnCreateMagicServerside -= this.OnCreateMagicServerside;
                }
            }

            Networkowner.OnBasicAttack -= this.OnBasicAttack; // RemoveListener
            Networkowner.OnDashAttack -= this.OnDashAttack; // RemoveListener
            Networkowner.OnBaisAttackSwing -= this.OnBaisAttackSwing;
        }
    }

    /// <summary>
    /// With KATANADASHSTACK, each paid dash adds one stack, or three when sheathed. From 0 while
    /// sheathed, the counter goes to 3. The total is capped at dashStackCount, and the first stack
    /// creates the HUD.
    /// </summary>
    private void OnBeginDashServerside(Vector2 direction, bool isDashCostPaid)
    {
        if (Networkowner.unitAvatar.GetCustomStatUnsafe("KATANADASHSTACK") > 0)
        {
            if (isDashCostPaid)
            {
                bool isFirstUse = false;
                if (dashStackCounter == 0)
                {
                    isFirstUse = true;
                }
                dashStackCounter = dashStackCounter + 1;
                if (isBladeSheathed)
                {
                    dashStackCounter = dashStackCounter + 2;
                }
                if (dashStackCounter >= dashStackCount)
                {
                    dashStackCounter = dashStackCount;
                }

                if (isFirstUse)
                {
                    Networkowner.unitAvatar.CreateEffectHUD("KATANADASHSTACK", "KatanaDashStack");
                    Networkowner.unitAvatar.SetEffectHUDValue("KatanaDashStack", dashStackCounter.ToString());
                }
                else
                {
                    Networkowner.unitAvatar.SetEffectHUDFlash("KatanaDashStack");
                    Networkowner.unitAvatar.SetEffectHUDValue("KatanaDashStack", dashStackCounter.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Server-only. Removes one stack and destroys the HUD when none remain.
    /// </summary>
    public void DecreaseDashStack()
    {
        if (!isServer)
            return;

        if (dashStackCounter > 0)
        {
            dashStackCounter = dashStackCounter - 1;
            if (dashStackCounter == 0)
            {
                Networkowner.unitAvatar.DestroyEffectHUD("KatanaDashStack");
            }
            else
            {
                Networkowner.unitAvatar.SetEffectHUDValue("KatanaDashStack", dashStackCounter.ToString());
            }
        }
    }

    public override void StartBasicAttackAnimation(int idx)
    {
        base.StartBasicAttackAnimation(idx);

        // Arms the once-per-attack stuck counter for this attack.
        isStuckBladeAttackCounterChangedCurrentFrame = true;

        // Latches Eclipse for this swing only when the buff is active at the moment the swing
        // starts.
        if (sheathActionType == ESheathActionType.Eclipse)
        {
            if (isEclipseBuffActivated)
            {
                isEclipseAttackActivated = true;
            }
            else
            {
                isEclipseAttackActivated = false;
            }
        }
    }

    public override void EndAttackAnimation()
    {
        base.EndAttackAnimation();

        if (sheathActionType == ESheathActionType.Eclipse)
        {
            // Ending any attack clears the Eclipse latch in Eclipse mode.
            isEclipseAttackActivated = false;
        }
    }

    protected override void BasicAttackCreated(int idx, ProjectileBase projectile)
    {
        base.BasicAttackCreated(idx, projectile);

        // Each basic attack projectile consumes one dash stack.
        if (dashStackCounter > 0)
        {
            DecreaseDashStack();
        }


        if (Networkowner.unitAvatar.GetCustomStatUnsafe("DEFENSEKATANA") > 0)
        {
            // DEFENSEKATANA turns damage reduction into bonus damage: reduction 30 with a split
            // unit of 10 gives 3, times the bonus percent.
            var division = KeywordDatabase.GetConstValue("defenseKatanaDamageBonusStatSplitUnit");

            var damageReduction = Networkowner.unitAvatar.GetCustomStat(ECustomStat.DamageReduction) / division;
            if(damageReduction > 0F)
            {
                projectile.additionalDamagePercent += damageReduction * KeywordDatabase.GetConstValue("defenseKatanaDamageBonusPercent");
            }
        }


        // A stuck blade adds its own damage-reduction-based bonus the same way, using the
        // hardening constants.
        if(useSheathHardening && isBladeStuck)
        {
            {
                var division = KeywordDatabase.GetConstValue("katanaSheathHardeningAttackStateDamageBonusStatSplitUnit");

                var damageReduction = Networkowner.unitAvatar.GetCustomStat(ECustomStat.DamageReduction) / division;
                if (damageReduction > 0F)
                {
                    projectile.additionalDamagePercent += damageReduction * KeywordDatabase.GetConstValue("katanaSheathHardeningAttackStateDamageBonus");
                }
            }

            if(isStuckBladeAttackCounterChangedCurrentFrame)
            {
                stuckBladeAttackCounter++;

                // Reaching the maximum count breaks the blade free: hardening resets, guard and
                // always-sheath switch, the input lock starts, attack is released, and fragments
                // burst on clients.
                if (stuckBladeAttackCounter >= KeywordDatabase.GetConstValue("katanaSheathHardeningMaxCount"))
                {
                    SetSheathHardeningCounter(0);
                    hardeningCount_Visual = 0;
                    isBladeStuck = false;

                    Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, true);
                    Networkowner.SetAnimationBool(AnimHashContainer.Instance.AlwaysSheathHash, false);

                    finalComboIdx = 3;

                    isAttackButtonDown = false;
                    isAttackInputLocked = true;
                    sheathAttackTrigger.SetValue(true);

                    RpcCreateHardeningFragments_LastAttack();
                }
                else
                {
                    // Otherwise the HUD shows the attacks left before the blade frees: 10 levels
                    // after 4 attacks shows 6.
                    Networkowner.unitAvatar.SetEffectHUDValue("KatanaSheathHardening", (hardeningCount - stuckBladeAttackCounter).ToString());
                }


                isStuckBladeAttackCounterChangedCurrentFrame = false;
            }
        }

        // Eclipse-latched swings gain the flame sword damage, critical and defense-ignore stats on
        // each projectile.
        if(isEclipseAttackActivated)
        {
            float damageBonusPercent = Networkowner.unitAvatar.GetCustomStatUnsafe("FLAMESWORDDAMAGE");
            projectile.additionalDamagePercent += damageBonusPercent;
            projectile.additionalCriticalChancePercent += Networkowner.unitAvatar.GetCustomStatUnsafe("FLAMESWORDCRITICAL");
            projectile.additionalCriticalDamageRate += Networkowner.unitAvatar.GetCustomStatUnsafe("FLAMESWORDCRITICALDAMAGERATE");
            projectile.ignoreDefense += Networkowner.unitAvatar.GetCustomStatUnsafe("FLAMESWORDIGNOREDEFENSE");
        }
    }

    void OnBasicAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        // Fills only when Nanmu is inactive and at most once per frame. Nanmu starts only when a
        // fill pushes the gauge past 1, which clamps it and then lets ActivateNanmu empty it.
        if (hasKatanaGauge && useAttackToFillGauge && !isFilledGaugeCurrentFrame && !isNanmuActive)
        {
            isFilledGaugeCurrentFrame = true;
            currentKatanaGauge += attackToFillGaugeValue;
            if (currentKatanaGauge > 1F)
            {
                currentKatanaGauge = 1F;
                if (useNanmu && !isNanmuActive) //무모
                {
                    ActivateNanmu();
                }
            }
            katanaGaugeDisappearDelayTimer.Ratio = 0F;
        }
    }

    /// <summary>
    /// Dash attack hits fill the gauge by the same rules as basic hits.
    /// </summary>
    void OnDashAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (hasKatanaGauge && useAttackToFillGauge && !isFilledGaugeCurrentFrame && !isNanmuActive)
        {
            isFilledGaugeCurrentFrame = true;
            currentKatanaGauge += attackToFillGaugeValue;
            if (currentKatanaGauge > 1F)
            {
                currentKatanaGauge = 1F;
                if (useNanmu && !isNanmuActive) //무모
                {
                    ActivateNanmu();
                }
            }
            katanaGaugeDisappearDelayTimer.Ratio = 0F;
        }
    }

    void OnBaisAttackSwing(int idx)
    {
        // Each basic swing during Nanmu queues an extra swing that Update fires after
        // nanmuExtraSwingDuration.
        if (!isServer) return;

        if(useNanmu && isNanmuActive)
        {
            //추가 베기
            nanmuExtraSwingTimers.Add(nanmuExtraSwingDuration);
        }
    }

    void StartQuickDraw()
    {
        // A quick draw needs the guard bool set and no cast animation running. Otherwise nothing
        // happens.
        if(Networkowner && Networkowner.IsCastAnimationRunning)
        {            
            return;
        }

        if(Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash) == false)
        {
            return;
        }

        Networkowner.SetAttackDirection(Networkowner.aimedPositionClientside);

        bool isGreatDraw = false;
        // A full gauge turns the draw into a great draw and empties the gauge.
        if(greatDrawFireData != null && currentKatanaGauge >= 1f)
        {
            isGreatDraw = true;
            currentKatanaGauge = 0f;
        }

        Vector3 direction = Networkowner.attackDirection;

        var fireData = isGreatDraw ? greatDrawFireData : quickDrawFireData;

        // Uses the current finalComboIdx as the combo slot for the swing.
        Networkowner.BeginAttackAnimationFullyManual(finalComboIdx);
        Networkowner.CreateBasicAttackSwingFullyManual(fireData, finalComboIdx, direction, 0);
        Networkowner.EndAttackAnimationFullyManual();

        if (!isGreatDraw)
        {
            RpcCreateQuickDrawAttackFx();
        }
        else
        {
            RpcCreateGreatDrawAttackFx();
        }

        // Leaves guard, sends the QuickDraw trigger and waits for the animation message, dropping
        // any buffered attack.
        Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
        Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, false);
        Networkowner.animator.SetTrigger("QuickDraw");
        isWaitQuickDrawAnimation = true;
        Networkowner.ResetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
    }

    void ActivateNanmu() //무모버프 발동
    {
        // Switches to move set 2 with combo index 3, restarts the end timer and empties the gauge,
        // which also blocks gauge fills until Nanmu ends.
        isNanmuActive = true;

        Networkowner.unitAvatar.CreateEffectHUD("KATANANANMU", "KatanaNanmu");

        finalComboIdx = 3;
        attackMoveSet = 2;
        SetAttackMoveSet(2);
        nanmuEndTimer.SetTimer(0F);
        RpcNanmuStartFx();
        currentKatanaGauge = 0F;
    }

    [ClientRpc]
    void RpcCreateQuickDrawAttackFx()
    {
        if (!quickDrawFireData) return;

        CreateBasicAttackSwingFxFullyManual(quickDrawFireData);
    }

    [ClientRpc]
    void RpcCreateGreatDrawAttackFx()
    {
        if (!greatDrawFireData) return;

        CreateBasicAttackSwingFxFullyManual(greatDrawFireData);
    }

    [ClientRpc]
    void RpcNanmuStartFx()
    {
        if (nanmuStartFxPrefab)
        {
            SpriteFx.Pool.Spawn(nanmuStartFxPrefab, Networkowner.transform.position);
        }

        if (nanmuStartSoundEvent)
        {
            nanmuStartSoundEvent.Play();
        }
    }

    [ClientRpc]
    void RpcCreateNanmuExtraSwingFx(int idx)
    {
        // Uses the index from the server so clients show the same fire data's effect.
        CreateBasicAttackSwingFxFullyManual(nanmuExtraSwingFireDatas[idx]);
    }


    [ClientRpc]
    void RpcCreateRangeAttackSwingFx(Vector2 position, int angle, int sign)
    {
        // Flips the effect by the horizontal sign. Its multiplayer transparency depends on whether
        // this client owns the avatar.
        if (rangeAttackSwingFxPrefab)
        {
            var swingFx = SpriteFx.Pool.Spawn(rangeAttackSwingFxPrefab, position);
            swingFx.SetRotation(new Vector3(0F, 0F, angle));
            swingFx.SetScale(new Vector3(sign, 1F, 1F));
            swingFx.SetTransparentOnMultiplayer(true, Networkowner.unitAvatar.isOwned ? 1 : 0);
        }
    }

    void OnCreateMagicServerside(ActiveSkill skill)
    {
        if (useMagicBlade)
        {
            var unitAvatar = Networkowner.unitAvatar;

            // Missing MP adds damage unless INFINITYMP is set: 20 base with 60 MP missing gives 20
            // + 42 = 62, and MagicDamageBonus 50 raises that to 93.
            var mpBonus = Networkowner.unitAvatar.GetCustomStatUnsafe("INFINITYMP") > 0 ? 0F : Networkowner.unitAvatar.MaxMp - Networkowner.unitAvatar.MP;
            var damage = magicBladeDamge + mpBonus * 0.7f;
            damage += damage * (Networkowner.unitAvatar.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01F);//캐스팅 기준으로

            var dir = Networkowner.attackDirection.normalized;
            // Spawns about 1.5 units behind the aim direction, shifted 0.3 sideways, with up to
            // 0.5 units of random jitter.
            var pos = Networkowner.transform.position + -dir * 1.5F + BratavexUtility.GetVector3FromAngle(BratavexUtility.GetAngle(dir) + 90F * Mathf.Sign(Networkowner.attackDirection.x)) * 0.3f + (Vector3)Random.insideUnitCircle * 0.5F;
            var toLookingPosition = (Vector3)unitAvatar.CurrentLookingPosition - pos;
            var projectile = Bullet.Pool.Spawn(magicBladePrefab, pos, true,
                EDamageFromType.Magic, magicBladeDamageId, damage, 1, 1F, Networkowner.unitAvatar,
                Networkowner.unitAvatar.GetHostileFactionLayers(EDamageFromType.None),

                Networkowner.unitAvatar.TopdownActor.CenterYPos, pos, pos + toLookingPosition.normalized * 10F, null, null, 0F, EDamageElementalType.Physical, true);

            projectile.SetDamage(damage);

            // Homes on the nearest target within 5 units of the looking position, if any.
            var closestOne = PlayerInputController.SearchTargetNearestPoint(unitAvatar, unitAvatar.CurrentLookingPosition, 5f);

            if (closestOne != null)
            {
                projectile.SetHomingTarget(closestOne);
            }
        }
    }

    void OnBeginCastMagicServerside()
    {
        if (useMagicDamageEnhancement)
        {
            // Spends gauge for a MagicDamageBonus lasting until the cast ends. It also delays
            // sheathed auto-fill.
            if (currentKatanaGauge >= magicDamageEnhancementCost)
            {
                autoFillDelayTimer.Ratio = 0F;
                currentKatanaGauge -= magicDamageEnhancementCost;
                Networkowner.unitAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, magicDamageEnhancementValue);
                isMagicDamageEnhancementActive = true;
            }
        }
    }
    void OnEndCastMagicServerside()
    {
        if (isMagicDamageEnhancementActive)
        {
            // Removes the bonus only if the cast start added it.
            Networkowner.unitAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -magicDamageEnhancementValue);
            isMagicDamageEnhancementActive = false;
        }
    }

    public void ActivateEnhancedDashAttack()
    {
        // Server-only. Chooses the element with the highest damage stat and breaks ties at random:
        // with physical and fire both at 30, each has a 50% chance.
        if (!isServer)
            return;

        isEnhancedDashAttackActive = true;

        //가장 높고, 그 중 랜덤하게 하나를 고름
        var physical = Networkowner.unitAvatar.GetCustomStat(ECustomStat.PhysicalDamage);
        var fire = Networkowner.unitAvatar.GetCustomStat(ECustomStat.FireDamage);
        var ice = Networkowner.unitAvatar.GetCustomStat(ECustomStat.IceDamage);
        var lightning = Networkowner.unitAvatar.GetCustomStat(ECustomStat.LightningDamage);
        var maxValue = Mathf.Max(new int[] {physical, fire, ice, lightning});

        List<EDamageElementalType> candidateTypes = new List<EDamageElementalType>();
        if(maxValue == physical)
        {
            candidateTypes.Add(EDamageElementalType.Physical);
        }
        if (maxValue == fire)
        {
            candidateTypes.Add(EDamageElementalType.Fire);
        }
        if (maxValue == ice)
        {
            candidateTypes.Add(EDamageElementalType.Ice);
        }
        if (maxValue == lightning)
        {
            candidateTypes.Add(EDamageElementalType.Lightning);
        }

        int rand = new System.Random().Next(0, candidateTypes.Count);
        enhancedDashAttackElementalType = candidateTypes[rand];
    }

    public void DeactivateEnhancedDashAttack()
    {
        // The element choice stays as it was until the next activation.
        isEnhancedDashAttackActive = false;
    }

    void OnDashStackCounterChanged(int oldValue, int newValue)
    {
        if (dashStackUI)
        {
            dashStackUI.SetStackCount(newValue);
        }
    }

    [AnimatorEvent]
    public void CreateHardeningFragments()
    {
        // Maps the visual level 1 to 4 onto fragment point indices 0 to 3. Level 0 or an index
        // past the list spawns nothing.
        int hardenessCount = hardeningCount_Visual - 1; //1에서 4
        if (hardenessCount < 0 || hardenessCount >= hardeningFragmentPoints.Count)
        {
            return;
        }

        var point = hardeningFragmentPoints[hardenessCount];
        // The integer Random.Range excludes its upper bound, so 2 or 3 fragments are spawned.
        int count = Random.Range(2, 4);
        for(int i=0;i<count;i++)
        {
            var instance = Instantiate(hardeningFragments[Random.Range(0, hardeningFragments.Count)], point.position, Quaternion.identity);

            instance.transform.SetParent(null);
            instance.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Removes the old bonus before applying the new one: at 2 per level, going from 3 to 4
    /// subtracts 6 and then adds 8.
    /// </summary>
    void SetSheathHardeningCounter(int count)
    {
        var perHardeningValue = KeywordDatabase.GetConstValue("katanaSheathHardeningDefenseBonus");
        if(hardeningCount != 0)
        {
            Networkowner.unitAvatar.AddCustomStat(ECustomStat.DamageReduction, -hardeningCount * perHardeningValue);
        }
        hardeningCount = count;
        Networkowner.unitAvatar.SetEffectHUDValue("KatanaSheathHardening", hardeningCount.ToString());

        if (hardeningCount > 0)
        {
            Networkowner.unitAvatar.AddCustomStat(ECustomStat.DamageReduction, hardeningCount * perHardeningValue);
        }
    }

    [ClientRpc]
    public void RpcCreateHardeningFragments_LastAttack()
    {
        // Spawns 4 or 5 faster fragments at the break point, with an effect rotated to the weapon
        // renderer and moving with the owner when a rigidbody exists.
        int count = Random.Range(4, 6);
        var pos = sheathHardeningBreakPoint.position;
        for (int i = 0; i < count; i++)
        {
            var instance = Instantiate(hardeningFragments[Random.Range(0, hardeningFragments.Count)], pos, Quaternion.identity);
            instance.velocityMultiplier = Random.Range(2f, 3f);

            instance.transform.SetParent(null);
            instance.gameObject.SetActive(true);
        }


        if(sheathHardeningBreakFxPrefab)
        {
            var instance = SpriteFx.Pool.Spawn(sheathHardeningBreakFxPrefab, pos);
            instance.SetRotation(new Vector3(0F, 0F, mainWeaponRenderer.transform.localEulerAngles.z));
            if(Networkowner && Networkowner.unitAvatar && Networkowner.unitAvatar.TopdownRigidbody)
            {
                instance.Direction = Networkowner.unitAvatar.TopdownRigidbody.Direction;
            }
        }


        if(sheathHardeningBreakSoundEvent)
        {
            sheathHardeningBreakSoundEvent.Play();
        }
    }

    /// <summary>
    /// With KATANAELECTRICCHARGE, lightning elemental-effect damage adds one stack per frame,
    /// capped at the maximum. The first stack creates the HUD, and later changes update its value.
    /// </summary>
    void OnAttackUnitBeforeOperation(UnitAvatar target, DamageInstance damage)
    {
        //원소 피해 유닛 대상, 천둥피해, 최초 1회(게다가 피해횟수)
        if (Networkowner.unitAvatar.GetCustomStatUnsafe("KATANAELECTRICCHARGE") > 0)
        {
            if(isElectricChargeStackCountChangedCurrentFrame == false)
            {
                if(damage.damageType == EDamageType.ElementalEffectDamage && damage.IsSameElementalType(EDamageElementalType.Lightning))
                {
                    var prevStack = electricChargeStackCount;
                    electricChargeStackCount = electricChargeStackCount + 1;
                    if (electricChargeStackCount >= electricChargeStackCountMax)
                    {
                        electricChargeStackCount = electricChargeStackCountMax;
                    }

                    if (prevStack == 0)
                    {
                        Networkowner.unitAvatar.CreateEffectHUD("KATANAELECTRICCHARGE", "KatanaElectricCharge");
                    }
                    else
                    {
                        if (prevStack != electricChargeStackCount)
                        {
                            Networkowner.unitAvatar.SetEffectHUDValue("KatanaElectricCharge", electricChargeStackCount.ToString());
                        }
                    }

                    isElectricChargeStackCountChangedCurrentFrame = true;
                }
            }
        }
    }

    protected override void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
    {
        base.OnSpecialAttackCreated(idx, projectile);

        // Each special attack spends the Issen cost when the stacks cover it: 5 stacks with a cost
        // of 2 leaves 3, and at 0 the HUD is destroyed.
        if(electricChargeStackCount >= electricChargeIssenCost)
        {
            electricChargeStackCount = electricChargeStackCount - electricChargeIssenCost;
            if(electricChargeStackCount == 0)
            {
                Networkowner.unitAvatar.DestroyEffectHUD("KatanaElectricCharge");
            }
            else
            {
                Networkowner.unitAvatar.SetEffectHUDValue("KatanaElectricCharge", electricChargeStackCount.ToString());
            }
        }
    }

    public override NewWeaponFireData GetSpecialAttack(int idx)
    {
        // Returns the Issen fire data whenever Update last marked Issen ready.
        if(isElectricChargeIssenAttack)
        {
            return electricChargeIssenFireData;
        }

        return base.GetSpecialAttack(idx);
    }

    void OnElectricChargeStackCountChanged(int oldValue, int newValue)
    {
        if (electricChargeUI)
        {
            electricChargeUI.SetStackCount(newValue);
        }
    }

    /// <summary>
    /// Sheath keeps SubAttackButtonDown's guard toggle, Deflecting replaces it with the sweep
    /// parry, and Eclipse replaces it with the flame sword buff.
    /// </summary>
    public enum ESheathActionType
    {
        Sheath = 0,
        Deflecting = 1,
        Eclipse = 2,
    }
}
