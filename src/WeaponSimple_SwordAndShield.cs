/*
 * Runs a sword-and-shield weapon: holding the sub-attack button raises a guard, and pressing
 * attack during guard performs a sweep instead of a normal swing. The button overrides set
 * animator flags. Update and LateUpdate then tick guard, auto-attack and several charge mechanics
 * on the server, while hooks and ClientRpcs show the results as effects and HUD entries on
 * clients. Guard successes arrive through HandleGuard, and created projectiles pass through
 * OnSpecialAttackCreated and BasicAttackCreated, where stacked bonuses are applied and consumed.
 * OnInitialized must run on every attach or detach, because it moves subscriptions, the shield
 * renderer and HUD entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using Febucci.UI.Core;
using System.Runtime.InteropServices;

/// <summary>
/// Most feature flags below are independent toggles. Charged sweep, guard sweep, Solis Missio and
/// flame eater are each read in Update, AttackButtonDown and the projectile callbacks, so switching
/// one on changes all of those paths at once.
/// </summary>
public class WeaponSimple_SwordAndShield : WeaponSimple
{
    /// <summary>
    /// Adds swing id 20 to the swings this weapon handles itself. GetBasicAttack, FirePosition and
    /// BasicAttackCreated all map that id to the flame eater strike.
    /// </summary>
    protected override int[] CustomSwingIds()
    {
        return new int[] { 20 };
    }

    static Collider2D[] colliders = new Collider2D[20];

    [Header("Sweep")]
    public bool isSweepAvailable = true;
    /// <summary>
    /// Base MP price of a sweep before SweepCostReduction and SPECIALATTACKCOSTREDUCTION are
    /// applied in AttackButtonDown. It is used only when neither the dark cloud path nor the flame
    /// eater path applies.
    /// </summary>
    public int sweepMpCost = 20;

    [Header("Guard Sweep")]
    public bool isGuardAvailable = true;
    [Header("Hold To Attack")]
    private bool isAttackButtonDown = false;
    private bool isGuardButtonDown = false;

    [Header("Shield")]
    public SubWeapon shieldBody;
    /// <summary>
    /// HandleGuard applies buffPrefab on an ordinary guard and the perfect-guard buff on a perfect
    /// one. Both are force-ended when a sweep starts, so neither lasts through the sweep.
    /// </summary>
    public CharacterBuff buffPrefab;
    public CharacterBuff perfectGuardBuffPrefab;

    [Header("Rapier Form")]
    [SyncVar(hook = nameof(HookCurrentWeaponSpriteForm))]
    public int currentWeaponSprite = 0;

    /// <summary>
    /// Each Network property assigns its field through Mirror's sync var setter with its own dirty
    /// bit (8, 16, 32 up to 1024 here, each a distinct power of two) and runs the listed hook.
    /// Server code must write through these properties rather than the raw fields, or the change is
    /// not sent to clients.
    /// </summary>
    public int NetworkcurrentWeaponSprite
    {
        get => currentWeaponSprite;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentWeaponSprite, 8uL, HookCurrentWeaponSpriteForm);
    }

    public Sprite rapierFormSprite;
    public Sprite swordFormSprite;

    /// <summary>
    /// Set when a sweep is paid for and cleared by EndAttackAnimation or CancelWeaponAction. While
    /// it is set, AttackButtonDown ignores further sweep presses.
    /// </summary>
    bool isSweepUsing = false;

    public bool guardSweep = false;
    public bool guardSweep_New = false;
    public string guardSweepHUD_ID = "GUARDSWEEP";
    public float guardSweepVisualAlpha = 0f;
    /// <summary>
    /// Backing field of GuardSweepEnabled. The server writes it through that property's setter, and
    /// clients receive it only through RpcSetGuardSweep.
    /// </summary>
    bool _guardSweepEnabled = false;
    public NewWeaponFireData guardSweepFireData_New;
    /// <summary>
    /// Length of an active guard sweep window. HandleGuard rewinds it, and for the new guard sweep
    /// it first replaces its time with a value scaled by buff duration.
    /// </summary>
    Timer guardSweepTimer = new Timer(5.0f);
    /// <summary>
    /// Direction of the shield glow pulse in LateUpdate: 1 while brightening, -1 while fading.
    /// </summary>
    public int guardSweepAlphaDir = 1;

    [Header("Charged Sweep")]
    public bool chargedSweep = false;
    /// <summary>
    /// Seconds the old charged sweep has been held in guard, clamped to chargeTime. Reaching
    /// chargeTime selects the charged sweep animations in AttackButtonDown.
    /// </summary>
    float chargedSweepTimer = 0f;
    [SyncVar(hook = nameof(HookChargingState))]
    public bool isCharging;

    public bool NetworkisCharging
    {
        get => isCharging;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isCharging, 16uL, HookChargingState);
    }

    public GameObject chargeFxPrefab;
    public GameObject chargeCompleteFxPrefab;
    public float chargeTime = 1.3f;
    SpriteFx currentChargingFx;
    /// <summary>
    /// Ensures the charge-complete effect is sent only once per charge. It is cleared when guard
    /// drops or a sweep is used.
    /// </summary>
    bool isCompleteCharging = false;

    [Header("Charged Sweep New")]
    public bool chargedSweep_New = false;
    [SyncVar(hook = nameof(HookChargedSweep_New_Stack))]
    public int chargedSweep_New_Stack = 0;

    public int NetworkchargedSweep_New_Stack
    {
        get => chargedSweep_New_Stack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chargedSweep_New_Stack, 32uL, HookChargedSweep_New_Stack);
    }

    /// <summary>
    /// Set when a sweep projectile consumes the stacks. It stops stack regeneration until the
    /// attack ends or is cancelled, and at that point the stack count is zeroed.
    /// </summary>
    bool chargedSweep_New_Used = false;
    float chargedSweep_New_Timer = 0f;
    public string chargedSweep_New_HUD_ID = "CHARGEDSWEEP";
    public NewWeaponFireData chargedSweepFireData_New;
    public NewWeaponFireData chargedSweepFireData_New_GuardEnhanced;
    /// <summary>
    /// True only when the new charged sweep is enabled and at least one stack is stored.
    /// </summary>
    public bool HasChargedSweep
    {
        get
        {
            return chargedSweep_New && chargedSweep_New_Stack > 0;
        }
    }

    [Header("Shield Throwing")]
    public bool shieldThrowing = false;

    [Header("Flame Sword : Solis Missio")]
    public bool isSolisMissioEnabled = false;

    /// <summary>
    /// Accumulates scaled time between flame sword throws. It is reset after every attempt, whether
    /// or not a sword was fired.
    /// </summary>
    float throwSwordIntervalTimer = 0f;
    /// <summary>
    /// Chooses how Solis Missio gates throws. Type 0 spends stored stacks, type 1 uses a timed
    /// active window, and any other value never throws.
    /// </summary>
    public int solisMissioType = 1;
    public float throwSwordInterval = 1f;
    public GameObject[] solisMissioFxPrefabs;
    /// <summary>
    /// Round-robin index into solisMissioFxPrefabs. Each client advances its own copy in
    /// RpcCreateSolisMissioFx.
    /// </summary>
    int solisMissioFxIndex = 0;
    public Vector2 solisMissioFxOffset = Vector2.zero;

    [SyncVar(hook = nameof(OnSolisMissioStackChanged))]
    public int solisMissioStack = 0;

    public int NetworksolisMissioStack
    {
        get => solisMissioStack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref solisMissioStack, 64uL, OnSolisMissioStackChanged);
    }

    public string solisMissioHUD_ID = "SOLISMISSIO";

    /// <summary>
    /// Hook for the Solis Missio stack. It flashes the HUD only when the value rises, keeps the
    /// entry present and showing the count while the value is positive, and removes the entry at
    /// zero.
    /// </summary>
    private void OnSolisMissioStackChanged(int oldValue, int newValue)
    {
        if(newValue > 0)
        {
            if(oldValue < newValue)
            {
                Networkowner.unitAvatar.SetEffectHUDFlash(GetWeaponHUDID() + "_SOLISMISSIO");
            }

            Networkowner.unitAvatar.CreateEffectHUD(solisMissioHUD_ID, GetWeaponHUDID() + "_SOLISMISSIO");
            Networkowner.unitAvatar.SetEffectHUDValue(GetWeaponHUDID() + "_SOLISMISSIO", newValue.ToString());
        }
        else
        {
            Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_SOLISMISSIO");
        }
    }

    /// <summary>
    /// Remaining and peak length of the type 1 active window. The peak is the denominator of the
    /// HUD fill and is reset to zero when the window runs out.
    /// </summary>
    private float solisMissioActiveTime = 0f;
    private float solisMissioActiveTimeMax = 0f;

    /// <summary>
    /// Set at the start of each type 1 attack animation and cleared by the first hit. A multi-hit
    /// attack therefore extends the window only once.
    /// </summary>
    bool canChangeSolisMissioActiveTimeCurrentFrame = false;
    /// <summary>
    /// Records whether the guard move-speed penalty is currently subtracted, so Update and
    /// OnInitialized add it back exactly once.
    /// </summary>
    bool onAppliedSolisMissioGuardSpeed = false;

    [Header("Flame Eater : Heatae")]
    public bool isFlameEaterHaetaeEnabled = false;
    public NewWeaponFireData haetaeStrikeAttackFireData;
    public NewWeaponFireData haetaeStrikeAttackExplosionFireData;
    public float haetaeStrikeRadius = 1.5f;
    public CharacterDebuff targetDebuffPrefab;
    public GameObject flameEaterFx;
    public GameObject haetaeStrikeFxPrefab;
    public string flameEaterHUD_ID = "FLAMEEATER";

    [SyncVar(hook = nameof(OnFlameEaterStackChanged))]
    public int flameEaterStack = 0;

    public int NetworkflameEaterStack
    {
        get => flameEaterStack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref flameEaterStack, 128uL, OnFlameEaterStackChanged);
    }

    /// <summary>
    /// Armed in BasicAttackCreated when a strike swing starts with stacks, and disarmed by the
    /// first strike hit. One swing therefore triggers at most one explosion.
    /// </summary>
    bool haetaeStrikeActive = false;

    /// <summary>
    /// Hook for the flame eater stack. It turns flameEaterFx on while any stack is held and keeps a
    /// HUD entry showing the count. Unlike the Solis Missio hook, it flashes on every positive
    /// change, including decreases.
    /// </summary>
    private void OnFlameEaterStackChanged(int oldValue, int newValue)
    {
        if(flameEaterFx != null)
        {
            flameEaterFx.SetActive(newValue > 0);
        }

        if(newValue > 0)
        {
            Networkowner.unitAvatar.SetEffectHUDFlash(GetWeaponHUDID() + "_FLAMEEATER");
            Networkowner.unitAvatar.CreateEffectHUD(flameEaterHUD_ID, GetWeaponHUDID() + "_FLAMEEATER");
            Networkowner.unitAvatar.SetEffectHUDValue(GetWeaponHUDID() + "_FLAMEEATER", newValue.ToString());
        }
        else
        {
            Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_FLAMEEATER");
        }
    }

    [Header("Change Weapon Action")]
    [SyncVar]
    public WeaponAddon overrideSweepAddon;

    public WeaponAddon NetworkoverrideSweepAddon
    {
        get => overrideSweepAddon;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref overrideSweepAddon, 256uL, null);
    }

    /// <summary>
    /// Comma-separated KEY=VALUE list that arrives with the override addon. AttackButtonDown reads
    /// ANIMATION from it, and OnSpecialAttackCreated reads DAMAGEBONUSBYSTAT.
    /// </summary>
    [SyncVar]
    public string changedSweepParameter = "";

    public string NetworkchangedSweepParameter
    {
        get => changedSweepParameter;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref changedSweepParameter, 512uL, null);
    }

    /// <summary>
    /// Mirrors whether the owner is actually guarding, and is set from the StartGuard and StopGuard
    /// messages. It blocks casting and drives the Solis Missio speed penalty and throws.
    /// </summary>
    [SyncVar]
    public bool isGuardAnimationTurnedOn = false;

    public bool NetworkisGuardAnimationTurnedOn
    {
        get => isGuardAnimationTurnedOn;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isGuardAnimationTurnedOn, 1024uL, null);
    }

    /// <summary>
    /// Controller the weapon is currently attached to. OnInitialized uses the old value to
    /// unsubscribe before it switches.
    /// </summary>
    private WeaponControllerSimple applied;

    public override bool CanCast
    {
        get
        {
            return !isGuardAnimationTurnedOn;
        }
    }

    /// <summary>
    /// Swing id 20 returns the strike fire data; every other id falls through to the base weapon.
    /// </summary>
    public override NewWeaponFireData GetBasicAttack(int idx, string parameter)
    {
        switch(idx)
        {
            case 20:
                return haetaeStrikeAttackFireData;
        }

        return base.GetBasicAttack(idx, parameter);
    }

    /// <summary>
    /// Picks the sweep fire data in priority order: an override addon (index 0 only), then the
    /// charged sweep when stacks exist, then the new guard sweep, then the base data. The charged
    /// sweep uses its guard-enhanced variant while a guard sweep is active. For example, with two
    /// stacks and an active guard sweep, the result is chargedSweepFireData_New_GuardEnhanced.
    /// </summary>
    public override NewWeaponFireData GetSpecialAttack(int idx)
    {
        if(idx == 0 && NetworkoverrideSweepAddon)
        {
            return NetworkoverrideSweepAddon.GetFireData("SWEEP", 0);
        }

        if(chargedSweep_New && HasChargedSweep)
        {
            if(!GuardSweepEnabled)
            {
                return chargedSweepFireData_New;
            }
            else
            {
                return chargedSweepFireData_New_GuardEnhanced;
            }
        }
        else if(guardSweep_New && GuardSweepEnabled)
        {
            return guardSweepFireData_New;
        }

        return base.GetSpecialAttack(idx);
    }
    
    /// <summary>
    /// The strike swing fires from the special attack position instead of the basic one.
    /// </summary>
    public override Vector3 FirePosition(int idx)
    {
        switch(idx)
        {
            case 20:
                return FirePosition_SpecialAttack(idx);
        }

        return base.FirePosition(idx);
    }

    /// <summary>
    /// HUD ids are prefixed with this weapon's entity id, for example Weapon_42_GUARDSWEEP. Effect
    /// entries of different weapons on one avatar therefore stay separate.
    /// </summary>
    string GetWeaponHUDID()
    {
        return string.Format("Weapon_{0}", entityId);
    }

    /// <summary>
    /// Server-side switch for the guard sweep window. Setting it updates the owner's HUD entry,
    /// stores the flag and replicates it with RpcSetGuardSweep. The setter runs on every
    /// assignment, including repeats of the same value, so each assignment sends another RPC.
    /// </summary>
    private bool GuardSweepEnabled
    {
        get
        {
            return _guardSweepEnabled;
        }
        set
        {
            if(value)
            {
                Networkowner.unitAvatar.SetEffectHUDFlash(GetWeaponHUDID() + "_GUARDSWEEP");
                Networkowner.unitAvatar.CreateEffectHUD(guardSweepHUD_ID, GetWeaponHUDID() + "_GUARDSWEEP");
            }
            else
            {
                Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_GUARDSWEEP");
            }

            _guardSweepEnabled = value;
            RpcSetGuardSweep(value);
        }
    }

    /// <summary>
    /// Runs the form hook once with -1 as the old value, so the form already synced at spawn goes
    /// through the same path as later changes.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        HookCurrentWeaponSpriteForm(-1, currentWeaponSprite);
    }

    /// <summary>
    /// Releases the pooled charge effect and the shield stencil renderer. OnInitialized reparents
    /// the renderer under the controller, so otherwise it may not be destroyed along with this
    /// object.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();
        if (currentChargingFx)
        {
            currentChargingFx.Despawn();
            currentChargingFx = null;
        }

        if (shieldBody && shieldBody.weaponStencilRenderer)
        {
            Destroy(shieldBody.weaponStencilRenderer.gameObject);
        }
    }

    /// <summary>
    /// Repeats the OnStopClient cleanup on destruction. currentChargingFx is nulled after
    /// despawning, so it is not despawned a second time.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (currentChargingFx)
        {
            currentChargingFx.Despawn();
            currentChargingFx = null;
        }

        if (shieldBody && shieldBody.weaponStencilRenderer)
        {
            Destroy(shieldBody.weaponStencilRenderer.gameObject);
        }
    }

    /// <summary>
    /// Server-only tick. Its steps run in this order: re-raise guard, count down the guard sweep,
    /// advance the old charge, grow the new charged sweep stacks, then handle Solis Missio speed,
    /// throws and timer.
    /// </summary>
    [ServerCallback]
    protected void Update()
    {
        if (!NetworkServer.active)
            return;

        // Re-raises the guard flag once a swing has ended while the guard button is still held.
        // The player does not need to release and press guard again after attacking.
        if (isGuardButtonDown && Networkowner.currentWeaponSwing == -1 && isGuardAvailable)
        {
            if(!Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash))
            {
                Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, true);
            }
        }

        if(GuardSweepEnabled)
        {
            // When the guard sweep timer reports completion, the setter removes the HUD entry and
            // tells clients. Otherwise the HUD fill follows the timer's ratio.
            if(guardSweepTimer.Update(Time.deltaTime))
            {
                GuardSweepEnabled = false;
            }
            else
            {
                Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_GUARDSWEEP", guardSweepTimer.Ratio);
            }
        }

        if (chargedSweep)
        {
            // Charge builds only while the guard flag is up. With chargeTime 1.3, the UI ratio
            // reaches 1 after 1.3 s of guard, and dropping guard resets both the ratio and the
            // timer to zero.
            if (Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash))
            {
                chargedSweepTimer += Time.deltaTime;

                if (chargedSweepTimer >= chargeTime)
                {
                    chargedSweepTimer = chargeTime;

                    if (!isCompleteCharging)
                    {
                        isCompleteCharging = true;
                        RpcCreateCompleteChargeFx();
                    }
                }

                // The UI ratio is written to the controller, so applied must be set whenever
                // chargedSweep is on.
                applied.NetworkchargingRatioForUI = chargedSweepTimer / chargeTime;
            }
            else
            {
                chargedSweepTimer = 0f;
                applied.NetworkchargingRatioForUI = 0f;
                isCompleteCharging = false;
            }
        }

        if (chargedSweep_New)
        {
            if(Networkowner && Networkowner.unitAvatar)
            {
                // No stacks are earned while a consumed charge is still in use by the current
                // attack.
                if(!chargedSweep_New_Used)
                {
                    int chargeMax = KeywordDatabase.GetConstValue("chargedSweepMaxStack");
                    if (chargedSweep_New_Stack < chargeMax)
                    {
                        int reqTime = KeywordDatabase.GetConstValue("chargedSweepTime");
                        float mult = 1f;
                        int atkSpeedStack = Networkowner.unitAvatar.GetCustomStatUnsafe("ATTACKSPEED");
                        if(atkSpeedStack > 0)
                        {
                            // Attack speed stacks speed up charging by the efficiency percentage.
                            // With 50 stacks and an efficiency of 40, mult = 1 + 0.5 * 0.4 = 1.2,
                            // so a 10 s requirement takes about 8.3 s.
                            float atkSpeedMult = KeywordDatabase.GetConstValue("chargedSweepAttackSpeedEfficiency") / 100.0f;
                            mult += (atkSpeedStack / 100.0f) * atkSpeedMult;
                        }

                        chargedSweep_New_Timer += Time.deltaTime * mult;

                        // At most one stack is gained per frame, and any time beyond reqTime is
                        // dropped when the timer resets.
                        if(chargedSweep_New_Timer >= reqTime)
                        {
                            NetworkchargedSweep_New_Stack = chargedSweep_New_Stack + 1;
                            chargedSweep_New_Timer = 0f;

                            Networkowner.unitAvatar.SetEffectHUDFlash(GetWeaponHUDID() + "_CHARGEDSWEEP");
                            Networkowner.unitAvatar.SetEffectHUDValue(GetWeaponHUDID() + "_CHARGEDSWEEP", chargedSweep_New_Stack.ToString());
                        }

                        // At max stacks the HUD fill is shown empty. Otherwise it counts down from
                        // 1 as the timer fills; for example, 2.5 s into a 10 s requirement gives
                        // 0.75.
                        if(chargedSweep_New_Stack == chargeMax)
                        {
                            Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_CHARGEDSWEEP", 0f);
                        }
                        else
                        {
                            Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_CHARGEDSWEEP", 1f - chargedSweep_New_Timer / reqTime);
                        }
                    }
                }
            }
        }

        if (isSolisMissioEnabled)
        {
            if(Networkowner && Networkowner.unitAvatar)
            {
                // The guard penalty is a percentage turned into a multiplier change. A value of 30
                // subtracts 0.3 from moveSpeedMultiplier when guard starts and adds it back when
                // guard ends, and the flag keeps that pair balanced while guard stays up across
                // frames.
                float moveSpeedDecByGuard = KeywordDatabase.GetConstValue("solisMissioDecreaseMoveSpeedOnGuard") / 100.0f;
                if (isGuardAnimationTurnedOn)
                {
                    if (!onAppliedSolisMissioGuardSpeed)
                    {
                        onAppliedSolisMissioGuardSpeed = true;
                        Networkowner.unitAvatar.NetworkmoveSpeedMultiplier = Networkowner.unitAvatar.moveSpeedMultiplier - moveSpeedDecByGuard;
                    }
                }
                else
                {
                    if (onAppliedSolisMissioGuardSpeed)
                    {
                        onAppliedSolisMissioGuardSpeed = false;
                        Networkowner.unitAvatar.NetworkmoveSpeedMultiplier = Networkowner.unitAvatar.moveSpeedMultiplier + moveSpeedDecByGuard;
                    }
                }
            }

            bool canThrowByType = false;

            // Type 0 throws while guarding and holding stacks. Type 1 throws while guarding inside
            // an active window.
            if(solisMissioType == 0)
            {
                canThrowByType = solisMissioStack > 0 && isGuardAnimationTurnedOn;
            }
            else if(solisMissioType == 1)
            {
                canThrowByType = solisMissioActiveTime > 0f && isGuardAnimationTurnedOn;
            }

            if (canThrowByType)
            {
                float finalThrowInterval = 1f;
                if(solisMissioType == 0)
                {
                    // For type 0 the throw timer runs faster per stack. With 3 stacks and a bonus
                    // of 20, the rate is 1 + 3 * 0.2 = 1.6, so a 1 s interval passes in about 0.63
                    // s.
                    finalThrowInterval += solisMissioStack * (KeywordDatabase.GetConstValue("solisMissioThrowSwordIntervalBonusByStack") / 100.0f);
                }

                throwSwordIntervalTimer += Time.deltaTime * finalThrowInterval;

                if(throwSwordIntervalTimer >= throwSwordInterval)
                {
                    if(Networkowner && Networkowner.unitAvatar && Networkowner.unitAvatar.Inventory)
                    {
                        ComboEffectBase tEffect = Networkowner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
                        if(tEffect != null)
                        {
                            if(tEffect.isEnabled)
                            {
                                ComboEffect_FlameSword tFlameSword = tEffect as ComboEffect_FlameSword;
                                if(tFlameSword != null)
                                {
                                    int distance = KeywordDatabase.GetConstValue("solisMissioThrowSwordDistance");
                                    // The target point defaults to a random spot 3 units from the
                                    // owner and is replaced by the nearest unit found within the
                                    // distance. spawnPos then lies 2.5 units from that point in a
                                    // random direction.
                                    Vector3 orbitPos = Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle.normalized * 3f;

                                    UnitAvatar tNearestUnit = PlayerInputController.SearchTargetNearestPoint(Networkowner.unitAvatar, Networkowner.transform.position, distance * distance);
                                    if(tNearestUnit != null)
                                    {
                                        orbitPos = tNearestUnit.transform.position;
                                    }

                                    Vector3 spawnPos = orbitPos + (Vector3)UnityEngine.Random.insideUnitCircle.normalized * 2.5f;
                                    
                                    // A stack is spent and the effect sent only when FireSword
                                    // reports success. Type 1 spends nothing per throw.
                                    if (tFlameSword.FireSword(spawnPos, orbitPos))
                                    {
                                        if(solisMissioType == 0)
                                        {
                                            NetworksolisMissioStack = solisMissioStack - 1;
                                        }

                                        RpcCreateSolisMissioFx();
                                    }
                                }
                            }
                        }
                    }

                    // The timer resets after every attempt, even when no flame sword combo is
                    // found. Without this, a missing combo would cause a throw attempt every
                    // frame.
                    throwSwordIntervalTimer = 0f;
                }
            }

            if(solisMissioType == 1)
            {
                // Type 1 window countdown. When the window runs out, both remaining and peak time
                // go to zero, and the HUD fill shows full whenever no window is active. For
                // example, a 4 s window 1 s in shows 1 - 3/4 = 0.25.
                if (solisMissioActiveTime > 0f)
                {
                    solisMissioActiveTime -= Time.deltaTime;

                    if (solisMissioActiveTime <= 0f)
                    {
                        solisMissioActiveTime = 0;
                        solisMissioActiveTimeMax = 0f;
                    }

                    // The Mathf.Epsilon check avoids dividing by a zero peak.
                    if (solisMissioActiveTimeMax > Mathf.Epsilon)
                    {
                        Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_SOLISMISSIO", 1f - solisMissioActiveTime / solisMissioActiveTimeMax);
                    }
                    else
                    {
                        Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_SOLISMISSIO", 1f);
                    }
                }
                else
                {
                    Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_SOLISMISSIO", 1f);
                }
            }
        }
    }

    /// <summary>
    /// Runs on the server and on clients. The server part repeats attacks while the attack button
    /// is held, and every instance animates the shield glow from the replicated guard sweep flag.
    /// </summary>
    void LateUpdate()
    {
        if(isServer)
        {
            if (!isGuardButtonDown)
            {
                // A held attack retriggers the attack animation once the current swing has ended,
                // unless guard is held or the input buffer is reserved for a dash attack. The
                // attack direction is re-aimed each time, and guard is dropped.
                if (isAttackButtonDown && Networkowner.currentWeaponSwing == -1 && !Networkowner.allowedInputBufferName.Equals("DASHATTACK", StringComparison.OrdinalIgnoreCase))
                {
                    if (Networkowner.unitAvatar.CanMove && Networkowner.unitAvatar.blockMoveByInput <= 0)
                    {
                        Networkowner.NetworkattackDirection = Networkowner.aimedPositionClientside - Networkowner.transform.position;
                        Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
                        Networkowner.SetAnimationBool(AnimHashContainer.Instance.GuardHash, false);
                    }
                }
            }
        }

        if (GuardSweepEnabled)
        {
            // The glow moves at 0.1 per second toward 0.3 but turns back at 0.2, then fades to 0.
            // This gives a pulse of about 4 s: 2 s up, 2 s down.
            if (guardSweepAlphaDir == 1)
            {
                guardSweepVisualAlpha = Mathf.MoveTowards(guardSweepVisualAlpha, 0.3f, 0.1f * Time.deltaTime);
                if (guardSweepVisualAlpha >= 0.2)
                {
                    guardSweepAlphaDir = -1;
                }
            }
            else
            {
                guardSweepVisualAlpha = Mathf.MoveTowards(guardSweepVisualAlpha, 0f, 0.1f * Time.deltaTime);
                if (guardSweepVisualAlpha <= 0f)
                {
                    guardSweepAlphaDir = 1;
                }
            }

            if(shieldBody && guardSweepVisualAlpha > 0f)
            {
                shieldBody.weaponAddon.color = new Color(1f, 1f, 1f, guardSweepVisualAlpha);
            }
        }
        else
        {
            // After the window ends, the glow fades out at the same rate and stops being written
            // once alpha reaches zero.
            if (shieldBody && guardSweepVisualAlpha > 0f)
            {
                guardSweepVisualAlpha = Mathf.MoveTowards(guardSweepVisualAlpha, 0f, 0.1f * Time.deltaTime);
                shieldBody.weaponAddon.color = new Color(1f, 1f, 1f, guardSweepVisualAlpha);
            }
        }
    }

    /// <summary>
    /// Rebinds the weapon to a new controller, or to none when controller is null. Server
    /// subscriptions are removed from the previous controller before being added to the new one, so
    /// handlers are not added twice. HUD entries are cleared, and only those the active features
    /// need are recreated.
    /// </summary>
    protected override void OnInitialized(WeaponControllerSimple controller)
    {
        base.OnInitialized(controller);

        if (applied)
        {
            if(isServer)
            {
                if (isSolisMissioEnabled && solisMissioType == 0)
                {
                    Networkowner.unitAvatar.OnUniversalBattleCallback -= HandleUniversalBattleCallback;
                }
                // Removing with a new delegate instance works because C# delegates compare equal
                // by target and method.
                applied.unitAvatar.OnGuardSucceeded -= new Action<DamageInstance, bool>(HandleGuard);
                applied.OnBasicAttack -= OnBasicAttack;
                applied.OnSpecialAttack -= OnSpecialAttack;
            }
        }

        applied = controller;

        if (applied)
        {
            if(isServer)
            {
                if (isSolisMissioEnabled && solisMissioType == 0)
                {
                    Networkowner.unitAvatar.OnUniversalBattleCallback += HandleUniversalBattleCallback;
                }
                applied.unitAvatar.OnGuardSucceeded += new Action<DamageInstance, bool>(HandleGuard);
                applied.OnBasicAttack += OnBasicAttack;
                applied.OnSpecialAttack += OnSpecialAttack;
            }
        }

        // The shield's stencil renderer is moved under the controller's sub-weapon parent with an
        // identity local transform, so it follows the controller rather than this object.
        if (controller && shieldBody && shieldBody.weaponStencilRenderer)
        {
            shieldBody.weaponStencilRenderer.transform.SetParent(controller.subWeaponParent);
            shieldBody.weaponStencilRenderer.transform.localEulerAngles = Vector3.zero;
            shieldBody.weaponStencilRenderer.transform.localScale = Vector3.one;
            shieldBody.weaponStencilRenderer.transform.localPosition = Vector3.zero;
        }

        // HUD entries keyed by this weapon's id are wiped first, so reattaching does not leave
        // stale entries behind.
        if(isServer)
        {
            if(Networkowner && Networkowner.unitAvatar)
            {
                Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_GUARDSWEEP");
                Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_CHARGEDSWEEP");
                Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_SOLISMISSIO");
                Networkowner.unitAvatar.DestroyEffectHUD(GetWeaponHUDID() + "_FLAMEEATER");
            }

            if (controller)
            {
                if(chargedSweep_New)
                {
                    Networkowner.unitAvatar.CreateEffectHUD(chargedSweep_New_HUD_ID, GetWeaponHUDID() + "_CHARGEDSWEEP");
                }

                if (isSolisMissioEnabled && solisMissioType == 1)
                {
                    Networkowner.unitAvatar.CreateEffectHUD(solisMissioHUD_ID, GetWeaponHUDID() + "_SOLISMISSIO");
                }
            }
            else
            {
                // On detach, the Solis Missio move-speed penalty is returned if it was applied.
                // Detaching while guarding therefore does not leave the owner slowed.
                if(onAppliedSolisMissioGuardSpeed)
                {
                    onAppliedSolisMissioGuardSpeed = false;
                    float moveSpeedDecByGuard = KeywordDatabase.GetConstValue("solisMissioDecreaseMoveSpeedOnGuard") / 100.0f;
                    Networkowner.unitAvatar.NetworkmoveSpeedMultiplier = Networkowner.unitAvatar.moveSpeedMultiplier + moveSpeedDecByGuard;
                }
            }
        }
    }

    /// <summary>
    /// When an attack finishes, the sweep lock is released, and a charged sweep consumed by this
    /// attack drops its stacks to zero.
    /// </summary>
    public override void EndAttackAnimation()
    {
        base.EndAttackAnimation();
        isSweepUsing = false;

        if (chargedSweep_New_Used)
            NetworkchargedSweep_New_Stack = 0;
        chargedSweep_New_Used = false;
    }

    /// <summary>
    /// Cancelling resets the same sweep and charge state as EndAttackAnimation. It also clears both
    /// held buttons, hides the old charge effect, and stops guard if it was on.
    /// </summary>
    public override void CancelWeaponAction()
    {
        base.CancelWeaponAction();
        if (chargedSweep_New_Used)
            NetworkchargedSweep_New_Stack = 0;
        chargedSweep_New_Used = false;
        NetworkisCharging = false;
        isAttackButtonDown = false;
        isGuardButtonDown = false;
        if (isGuardAnimationTurnedOn)
        {
            Networkowner.StopGuard();
            NetworkisGuardAnimationTurnedOn = false;
        }
        isSweepUsing = false;
    }

    /// <summary>
    /// With the guard flag up, the press becomes a sweep: the cost is checked and paid, the guard
    /// buffs end and a sweep variant is chosen. Without guard, it is a normal or dash attack, and
    /// it is ignored while the guard button is held.
    /// </summary>
    public override void AttackButtonDown(int dashAttack)
    {
        base.AttackButtonDown(dashAttack);

        if (Networkowner.animator.GetBool(AnimHashContainer.Instance.GuardHash))
        {
            // A sweep may start from idle or while the input buffer accepts SWEEP, and only when
            // sweeps are available.
            if ((Networkowner.currentWeaponSwing == -1 || Networkowner.allowedInputBufferName.Equals("SWEEP", StringComparison.OrdinalIgnoreCase)) && isSweepAvailable)
            {
                //Sweep
                if (!isSweepUsing)
                {
                    int netCost = 0;
                    bool canUse = false;

                    if (Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDSWEEP") > 0)
                    {
                        //Dark Cloud Sweep Enabled.
                        int reqCloud = 4;
                        float reduction = Networkowner.unitAvatar.GetCustomStat(ECustomStat.SweepCostReduction) / 100.0f;

                        // Dark cloud cost is 4 reduced by SweepCostReduction percent and
                        // truncated. For example, 30% gives (int)(4 - 1.2) = 2, and 100% or more
                        // gives 0, which makes the sweep free.
                        int cDarkCloud = (int)(reqCloud - reqCloud * reduction);
                        if (cDarkCloud < 0)
                            cDarkCloud = 0;

                        if (cDarkCloud == 0)
                        {
                            canUse = true;
                        }
                        else
                        {
                            if (Networkowner.unitAvatar.Inventory)
                            {
                                ComboEffectBase tEffect = Networkowner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
                                if (tEffect != null)
                                {
                                    if (tEffect.isEnabled)
                                    {
                                        ComboEffect_DarkCloud tDarkCloudSword = tEffect as ComboEffect_DarkCloud;
                                        if(tDarkCloudSword != null)
                                        {
                                            if (tDarkCloudSword.darkCloud >= cDarkCloud)
                                            {
                                                //DarkCloud enough.
                                                //Random Consume

                                                canUse = true;

                                                // Each required cloud is kept with a DARKCLOUDKEEP
                                                // percent chance: Range(0, 100) yields 0 to 99, and
                                                // values at or above the keep stat consume one
                                                // cloud. With cost 2 and keep 25, each cloud has a
                                                // 75% chance to be spent.
                                                int cloudKeep = Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDKEEP");

                                                for (int i = 0; i < cDarkCloud; ++i)
                                                {
                                                    int rnd = UnityEngine.Random.Range(0, 100);

                                                    if (rnd >= cloudKeep)
                                                    {
                                                        tDarkCloudSword.NetworkdarkCloud = tDarkCloudSword.darkCloud - 1;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //DarkCloud Not Enough. Fail.
                                                canUse = false;
                                            }
                                        }
                                        else
                                        {
                                            canUse = false;
                                        }
                                    }
                                    else
                                    {
                                        canUse = false;
                                    }
                                }
                                else
                                {
                                    canUse = false;
                                }
                            }
                            else
                            {
                                canUse = false;
                            }
                        }
                    }
                    else if(isFlameEaterHaetaeEnabled)
                    {
                        canUse = true;

                        //Only Flame Eater - No Cost.
                    }
                    else
                    {
                        // MP cost example: sweepMpCost 20 with 25% SweepCostReduction truncates to
                        // 15. A further 10% SPECIALATTACKCOSTREDUCTION gives 13.5, which truncates
                        // to 13. MP is spent only when the avatar has at least that much.
                        float cMpCost = (int)(sweepMpCost - sweepMpCost * (Networkowner.unitAvatar.GetCustomStat(ECustomStat.SweepCostReduction) / 100.0f));
                        if (cMpCost < 0f)
                            cMpCost = 0f;

                        cMpCost -= cMpCost * (Networkowner.unitAvatar.GetCustomStatUnsafe("SPECIALATTACKCOSTREDUCTION") / 100.0f);
                        if (cMpCost < 0f)
                            cMpCost = 0f;

                        int cMpCost_Int = (int)cMpCost;
                        
                        canUse = Networkowner.unitAvatar.MP >= cMpCost_Int;
                        if (canUse)
                        {
                            Networkowner.unitAvatar.UseMp(cMpCost_Int);
                            netCost = cMpCost_Int;
                        }
                    }

                    if (canUse)
                    {
                        isSweepUsing = true;

                        // Starting a sweep ends both guard buffs. The MP actually paid is passed
                        // on with the trigger, which is 0 on the dark cloud and flame eater paths.
                        Networkowner.unitAvatar.ForcedEndBuff(buffPrefab);
                        Networkowner.unitAvatar.ForcedEndBuff(perfectGuardBuffPrefab);

                        Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.SweepHash);
                        Networkowner.SetMpConsumedAttackTriggerFromAnimationValue(netCost);

                        bool animationOverride = false;
                        int animationOverrideIdx = 0;
                        if (NetworkoverrideSweepAddon)
                        {
                            // ANIMATION=n in the override parameters forces sweep animation n.
                            // Entries without exactly one '=' or with a non-integer value are
                            // skipped, and a later ANIMATION entry wins.
                            string[] param = changedSweepParameter.Split(',');
                            foreach (string p in param)
                            {
                                string[] subs = p.Split('=');
                                if (subs.Length == 2)
                                {
                                    if (subs[0] == "ANIMATION")
                                    {
                                        int intValue;
                                        if (int.TryParse(subs[1], out intValue))
                                        {
                                            animationOverride = true;
                                            animationOverrideIdx = intValue;
                                        }
                                    }
                                }
                            }
                        }

                        if (animationOverride)
                        {
                            Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, animationOverrideIdx);
                        }
                        else
                        {
                            // Without an override, the first matching feature picks the animation:
                            // dark cloud (11 on a DARKCLOUDLUCK roll, else 10), flame eater 20,
                            // shield throw 4, guard sweep 2 or 1 by charge, else 3 when charged or
                            // 5 with guardSweep. If none applies, SweepNum is not written and
                            // keeps its previous value.
                            if (Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDSWEEP") > 0)
                            {
                                int rnd = UnityEngine.Random.Range(0, 100);

                                if (rnd < Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDLUCK"))
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 11);
                                }
                                else
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 10);
                                }
                            }
                            else if(isFlameEaterHaetaeEnabled)
                            {
                                Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 20);
                            }
                            else if (shieldThrowing)
                            {
                                Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 4);

                                // A shield throw uses up any active guard sweep window.
                                if (GuardSweepEnabled)
                                    GuardSweepEnabled = false;
                            }
                            else if (GuardSweepEnabled)
                            {
                                if (chargedSweepTimer >= chargeTime)
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 2);
                                }
                                else
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 1);
                                }
                                // The old guard sweep ends when used, while the new one lasts
                                // until its timer runs out.
                                if(!guardSweep_New)
                                    GuardSweepEnabled = false;
                            }
                            else
                            {
                                if (chargedSweepTimer >= chargeTime)
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 3);
                                }
                                else if (guardSweep)
                                {
                                    Networkowner.SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 5);
                                }

                                if (GuardSweepEnabled)
                                    GuardSweepEnabled = false;
                            }
                        }

                        // Any successful sweep spends the old charge.
                        chargedSweepTimer = 0f;
                        isCompleteCharging = false;
                    }
                    else
                    {
                        // On failure, a remote client gets the warning through a target RPC. With
                        // no client connection, the popup is spawned directly on this instance.
                        if (connectionToClient != null)
                        {
                            if (Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDSWEEP") > 0)
                            {
                                TargetDarkCloudWarning(connectionToClient);
                            }
                            else
                            {
                                TargetMpWarning(connectionToClient);
                            }
                        }
                        else
                        {
                            if (Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDSWEEP") > 0)
                            {
                                UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low Cloud!", Color.gray);
                            }
                            else
                            {
                                UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
                            }
                        }
                    }
                }
                else
                {
                    Debug.Log("Already Sweep Using. Ignore.");
                }
            }
        }
        else
        {
            // A normal attack press is ignored while guard is held.
            if (isGuardButtonDown)
                return;

            isAttackButtonDown = true;

            Networkowner.animator.SetBool(AnimHashContainer.Instance.GuardHash, false);
            // A dash attack takes precedence when requested and available. Otherwise the normal
            // attack trigger is set under the same buffer check.
            if (dashAttack > 0)
            {
                if (Networkowner.currentWeaponSwing == -1 || Networkowner.allowedInputBufferName.Equals("ATTACK", StringComparison.OrdinalIgnoreCase))
                {
                    if (isDashAttackAvailable >= 1)
                    {
                        Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.DashAttackHash);
                        return;
                    }
                }
            }

            if (Networkowner.currentWeaponSwing == -1 || Networkowner.allowedInputBufferName.Equals("ATTACK", StringComparison.OrdinalIgnoreCase))
            {
                Networkowner.SetAnimationTrigger(AnimHashContainer.Instance.AttackHash);
            }
        }
    }

    /// <summary>
    /// Releasing attack only clears the held flag; LateUpdate then stops repeating attacks.
    /// </summary>
    public override void AttackButtonUp()
    {
        isAttackButtonDown = false;
    }

    /// <summary>
    /// A guard press sets the held flag and the guard animation flag, which is false if guarding is
    /// unavailable. With chargedSweep it also starts the old charge effect on clients through
    /// isCharging.
    /// </summary>
    public override void SubAttackButtonDown()
    {
        isGuardButtonDown = true;
        if(isGuardAvailable)
        {
            Networkowner.animator.SetBool(AnimHashContainer.Instance.GuardHash, true);
        }
        else
        {
            Networkowner.animator.SetBool(AnimHashContainer.Instance.GuardHash, false);
        }

        if (chargedSweep)
        {
            NetworkisCharging = true;
        }
    }

    /// <summary>
    /// Releasing guard always clears the animation flag and the charge effect. The cleared flag
    /// also makes the next Update reset the old charge timer.
    /// </summary>
    public override void SubAttackButtonUp()
    {
        isGuardButtonDown = false;
        Networkowner.animator.SetBool(AnimHashContainer.Instance.GuardHash, false);
        NetworkisCharging = false;
    }

    /// <summary>
    /// Only the exact name Rapier selects the rapier form, setting the animator flag and sprite
    /// index 1. Any other name returns to sword form 0.
    /// </summary>
    public override void ChangeWeaponFormOnServer(string formName)
    {
        base.ChangeWeaponFormOnServer(formName);

        if (formName == "Rapier")
        {
            Networkowner.animator.SetBool("Rapier", true);
            NetworkcurrentWeaponSprite = 1;
        }
        else
        {
            Networkowner.animator.SetBool("Rapier", false);
            NetworkcurrentWeaponSprite = 0;
        }
    }

    /// <summary>
    /// Messages received on the server. StartGuard and StopGuard call the owner only on a real
    /// state change, which keeps those calls paired. StartShieldDash spawns dash effects along the
    /// attack direction when a living owner has a dash module.
    /// </summary>
    protected override void OnServerReceivedMessage(string message)
    {
        base.OnServerReceivedMessage(message);

        if(message.Equals("StartGuard"))
        {
            if(!isGuardAnimationTurnedOn)
            {
                Networkowner.StartGuard();
                NetworkisGuardAnimationTurnedOn = true;
            }
        }
        else if(message.Equals("StopGuard"))
        {
            if(isGuardAnimationTurnedOn)
            {
                Networkowner.StopGuard();
                NetworkisGuardAnimationTurnedOn = false;
            }
        }
        else if(message.Equals("StartShieldDash"))
        {
            if(Networkowner.unitAvatar && !Networkowner.unitAvatar.IsDead && Networkowner.unitAvatar.CurrentDashModule)
            {
                float dashAngle = BratavexUtility.GetAngleFromVector(Networkowner.attackDirection);

                Networkowner.unitAvatar.CurrentDashModule.CreateDashFx(dashAngle);
            }
        }
    }

    /// <summary>
    /// Guard success callback. With guardSweep the window opens and its timer restarts; the new
    /// variant scales the length by BuffDuration, for example 5 + 5 * 20 / 100 = 6 s. A perfect
    /// guard also feeds Solis Missio, applies the perfect-guard buff and fills the old charge. An
    /// ordinary guard applies buffPrefab.
    /// </summary>
    private void HandleGuard(DamageInstance arg1, bool perfectGuard)
    {
        if(guardSweep)
        {
            GuardSweepEnabled = true;
            if(guardSweep_New)
            {
                int guardSweepGuardBonusBuffTime = KeywordDatabase.GetConstValue("guardSweepDamageBonusBuffTime");
                guardSweepTimer.time = (float)(guardSweepGuardBonusBuffTime) + (float)(guardSweepGuardBonusBuffTime) * (float)(Networkowner.unitAvatar.GetCustomStat(ECustomStat.BuffDuration)) / 100.0f;
            }

            guardSweepTimer.SetTimer(0f);

        }
        if(perfectGuard)
        {
            if(isSolisMissioEnabled)
            {
                if(solisMissioType == 0)
                {
                    if (Networkowner && Networkowner.unitAvatar && Networkowner.unitAvatar.Inventory)
                    {
                        ComboEffectBase tEffect = Networkowner.unitAvatar.Inventory.FindComboEffect("FLAMESWORD");
                        if (tEffect != null)
                        {
                            if (tEffect.isEnabled)
                            {
                                ComboEffect_FlameSword tFlameSword = tEffect as ComboEffect_FlameSword;
                                if(tFlameSword != null)
                                {
                                    // Returned swords become stacks, capped at
                                    // solisMissioMaxStack. For example, 3 stacks plus 4 returned
                                    // with a cap of 5 gives 5.
                                    int count = tFlameSword.ReturnSwordServerside(0.5f);

                                    if (count > 0)
                                    {
                                        int maxStack = KeywordDatabase.GetConstValue("solisMissioMaxStack");

                                        if (solisMissioStack + count > maxStack)
                                        {
                                            NetworksolisMissioStack = maxStack;
                                        }
                                        else
                                        {
                                            NetworksolisMissioStack = solisMissioStack + count;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if(solisMissioType == 1)
                {
                    AddSolisMissioActiveTime(KeywordDatabase.GetConstValue("solisMissioPerfectGuardAddTime"));
                }
            }

            Networkowner.unitAvatar.ApplyBuff(perfectGuardBuffPrefab);

            if (chargedSweep)
                chargedSweepTimer = chargeTime;
        }
        else
        {
            Networkowner.unitAvatar.ApplyBuff(buffPrefab);
        }
    }

    /// <summary>
    /// Shows the low MP popup on the client of the given connection.
    /// </summary>
    [TargetRpc]
    private void TargetMpWarning(NetworkConnectionToClient conn)
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low MP!", Color.gray);
    }

    /// <summary>
    /// Shows the low cloud popup at the owner's position; it is called from the failure path of
    /// AttackButtonDown.
    /// </summary>
    private void TargetDarkCloudWarning(NetworkConnectionToClient conn)
    {
        UIManager.Pool.Spawn<UI_DamageParticle>(Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle).SetDamage("Low Cloud!", Color.gray);
    }

    /// <summary>
    /// Hook for the old charge. It spawns a pooled charge effect at the hilt and parents it there
    /// when charging starts, and despawns it when charging ends. currentChargingFx is shared with
    /// the new charged sweep hook.
    /// </summary>
    void HookChargingState(bool oldValue, bool newValue)
    {
        if(!newValue)
        {
            if(currentChargingFx)
            {
                currentChargingFx.Despawn();
                currentChargingFx = null;
            }
        }
        else
        {
            currentChargingFx = SpriteFx.Pool.Spawn(chargeFxPrefab, mainWeaponBody.hiltArea.transform.position);
            currentChargingFx.SetParent(mainWeaponBody.hiltArea.transform);
        }
    }

    /// <summary>
    /// The new charged sweep reuses currentChargingFx. The effect is spawned on the first stack if
    /// none exists and despawned when the stacks drop to zero.
    /// </summary>
    void HookChargedSweep_New_Stack(int oldValue, int newValue)
    {
        if(newValue > 0)
        {
            if(currentChargingFx == null)
            {
                currentChargingFx = SpriteFx.Pool.Spawn(chargeFxPrefab, mainWeaponBody.hiltArea.transform.position);
                currentChargingFx.SetParent(mainWeaponBody.hiltArea.transform);
            }
        }
        else
        {
            if (currentChargingFx)
            {
                currentChargingFx.Despawn();
                currentChargingFx = null;
            }
        }
    }

    /// <summary>
    /// The complete-charge effect is not stored, so the despawn code above never releases it.
    /// </summary>
    [ClientRpc]
    private void RpcCreateCompleteChargeFx()
    {
        SpriteFx.Pool.Spawn(chargeCompleteFxPrefab, mainWeaponBody.hiltArea.transform.position).SetParent(mainWeaponBody.hiltArea.transform);
    }
    
    /// <summary>
    /// On clients, enabling the window also restarts the glow pulse from zero, brightening.
    /// </summary>
    [ClientRpc]
    private void RpcSetGuardSweep(bool value)
    {
        if(value)
        {
            guardSweepAlphaDir = 1;
            guardSweepVisualAlpha = 0f;
        }

        // The client's copy of the flag is set only through this RPC. On a host, the setter has
        // already stored the same value.
        _guardSweepEnabled = value;
    }
    
    void HookCurrentWeaponSpriteForm(int oldValue, int newValue)
    {
    }

    /// <summary>
    /// Each attack animation start re-arms the single Solis Missio time extension for type 1.
    /// </summary>
    public override void StartBasicAttackAnimation(int idx)
    {
        base.StartBasicAttackAnimation(idx);

        if (isSolisMissioEnabled && solisMissioType == 1)
        {
            canChangeSolisMissioActiveTimeCurrentFrame = true;
        }
    }

    public override void StartSpecialAttackAnimation(int idx)
    {
        base.StartSpecialAttackAnimation(idx);

        if (isSolisMissioEnabled && solisMissioType == 1)
        {
            canChangeSolisMissioActiveTimeCurrentFrame = true;
        }
    }

    /// <summary>
    /// Adds stacked damage bonuses to a new sweep projectile before base processing: the addon's
    /// stat-scaled bonus, the new guard sweep bonus, and the per-stack charged sweep bonus.
    /// Applying the charged bonus also marks its stacks as consumed.
    /// </summary>
    protected override void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
    {
        if(NetworkoverrideSweepAddon)
        {
            int dBBP = 0;
            string[] param = changedSweepParameter.Split(',');
            foreach (string p in param)
            {
                string[] subs = p.Split('=');
                if (subs.Length == 2)
                {
                    if (subs[0] == "DAMAGEBONUSBYSTAT")
                    {
                        // DAMAGEBONUSBYSTAT=STAT/MAX/MULT: DEFENSE is mapped to the
                        // DamageReduction stat name. MAX or MULT written as [NAME] are read from
                        // KeywordDatabase with the brackets stripped.
                        string[] refAndMult = subs[1].Split('/');
                        if (refAndMult.Length == 3)
                        {
                            string reference = refAndMult[0].Trim().ToUpperInvariant();
                            if (reference == "DEFENSE")
                                reference = ECustomStat.DamageReduction.ToString().ToUpperInvariant();

                            string refMax = refAndMult[1].Trim();
                            string multStr = refAndMult[2].Trim();

                            int refValue = Networkowner.unitAvatar.GetCustomStatUnsafe(reference);

                            int max = 0;
                            if (refMax.StartsWith("["))
                            {
                                max = KeywordDatabase.GetConstValue(refMax.Substring(1,refMax.Length - 2));
                            }
                            else
                            {
                                max = int.Parse(refMax);
                            }

                            // The clamp raises max to at least 1, so the division below is never
                            // by zero.
                            max = Mathf.Clamp(max, 1, max);

                            int mult = 0;
                            if (multStr.StartsWith("["))
                            {
                                mult = KeywordDatabase.GetConstValue(multStr.Substring(1, multStr.Length - 2));
                            }
                            else
                            {
                                mult = int.Parse(multStr);
                            }

                            // Integer math truncates before multiplying: stat 45, max 10 and mult
                            // 3 give 45 / 10 * 3 = 12, not 13.5. If several entries match, the
                            // last one wins.
                            dBBP = refValue / max * mult;
                        }
                    }
                }
            }

            projectile.additionalDamagePercent += dBBP;
        }

        if (guardSweep_New && GuardSweepEnabled)
        {
            projectile.additionalDamagePercent += KeywordDatabase.GetConstValue("guardSweepDamageBonusPercent");
        }

        if (chargedSweep_New && HasChargedSweep)
        {
            // For example, a bonus constant of 15 with 3 stacks adds 45 percent.
            projectile.additionalDamagePercent += KeywordDatabase.GetConstValue("chargedSweepDamageBonusPercent") * chargedSweep_New_Stack;

            chargedSweep_New_Used = true;
            chargedSweep_New_Timer = 0f;

            Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_CHARGEDSWEEP", 1f);
            Networkowner.unitAvatar.SetEffectHUDValue(GetWeaponHUDID() + "_CHARGEDSWEEP", "0");
        }

        base.OnSpecialAttackCreated(idx, projectile);
    }

    /// <summary>
    /// Dark cloud sweeps gain DARKCLOUDDAMAGE percent; every other sweep gets no extra damage here.
    /// </summary>
    public override int GetAdditionalSpecialAttackDamagePercent(int idx)
    {
        if (Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDSWEEP") > 0)
        {
            int result = Networkowner.unitAvatar.GetCustomStatUnsafe("DARKCLOUDDAMAGE");

            return result;
        }

        return 0;
    }

    /// <summary>
    /// SWEEP is matched case-insensitively. The addon and its parameters replace the sweep until
    /// ResetWeaponActionFromServer clears them.
    /// </summary>
    public override void ChangeWeaponActionFromServer(string actionName, WeaponAddon addon, string newActionParameter)
    {
        base.ChangeWeaponActionFromServer(actionName, addon, newActionParameter);
        if(actionName.ToUpper() == "SWEEP")
        {
            NetworkoverrideSweepAddon = addon;
            NetworkchangedSweepParameter = newActionParameter;
        }
    }

    public override void ResetWeaponActionFromServer(string actionName)
    {
        base.ResetWeaponActionFromServer(actionName);
        if(actionName.ToUpper() == "SWEEP")
        {
            NetworkchangedSweepParameter = "";
            NetworkoverrideSweepAddon = null;
        }
    }

    /// <summary>
    /// Subscribed only for type 0 Solis Missio. ADDFLAMESWORD with a positive count adds that many
    /// stacks, capped at solisMissioMaxStack.
    /// </summary>
    private void HandleUniversalBattleCallback(string message, int param)
    {
        if(message == "ADDFLAMESWORD")
        {
            if(param > 0)
            {
                int maxStack = KeywordDatabase.GetConstValue("solisMissioMaxStack");
                if (solisMissioStack + param > maxStack)
                {
                    NetworksolisMissioStack = maxStack;
                }
                else
                {
                    NetworksolisMissioStack = solisMissioStack + param;
                }
            }
        }
    }

    /// <summary>
    /// Cycles through the prefabs in order and wraps to the first; with three prefabs the sequence
    /// is 0, 1, 2, 0.
    /// </summary>
    [ClientRpc]
    void RpcCreateSolisMissioFx()
    {
        if (solisMissioFxPrefabs != null)
        {
            if (solisMissioFxPrefabs.Length > 0)
            {
                if (subWeapon)
                {
                    GameObject fxPrefab = solisMissioFxPrefabs.SafeRandomAccess(solisMissioFxIndex, ArrayExtensions.ERandomAccessType.Clamp);
                    solisMissioFxIndex++;
                    if (solisMissioFxIndex >= solisMissioFxPrefabs.Length)
                        solisMissioFxIndex = 0;

                    SpriteFx.Pool.Spawn(fxPrefab, subWeapon.position + (Vector3)solisMissioFxOffset).SetParent(subWeapon);
                }
            }
        }
    }

    /// <summary>
    /// Basic hits extend the type 1 window by the constant divided by 100, so 150 gives 1.5 s. Only
    /// the first hit after an animation start counts.
    /// </summary>
    void OnBasicAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (isSolisMissioEnabled && solisMissioType == 1)
        {
            if (canChangeSolisMissioActiveTimeCurrentFrame)
            {
                AddSolisMissioActiveTime(KeywordDatabase.GetConstValue("solisMissioBasicAttackAddTime_div100") * 0.01f);
                canChangeSolisMissioActiveTimeCurrentFrame = false;
            }
        }
    }

    /// <summary>
    /// Special hits add solisMissioSpecialAttackAddTime in whole seconds, without the divide-by-100
    /// used for basic hits.
    /// </summary>
    void OnSpecialAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (isSolisMissioEnabled && solisMissioType == 1)
        {
            if (canChangeSolisMissioActiveTimeCurrentFrame)
            {
                AddSolisMissioActiveTime(KeywordDatabase.GetConstValue("solisMissioSpecialAttackAddTime"));
                canChangeSolisMissioActiveTimeCurrentFrame = false;
            }
        }
    }

    /// <summary>
    /// Extensions are capped at solisMissioTimeLimit, and the peak follows the largest remaining
    /// time, so the fill stays within 0 to 1. For example, adding 3 s to an empty window gives
    /// remaining 3, peak 3 and fill 0.
    /// </summary>
    void AddSolisMissioActiveTime(float time)
    {
        solisMissioActiveTime += time;

        solisMissioActiveTime = Mathf.Min(solisMissioActiveTime, KeywordDatabase.GetConstValue("solisMissioTimeLimit"));

        solisMissioActiveTimeMax = Mathf.Max(solisMissioActiveTime, solisMissioActiveTimeMax);

        Networkowner.unitAvatar.SetEffectHUDFlash(GetWeaponHUDID() + "_SOLISMISSIO");

        if (solisMissioActiveTimeMax > Mathf.Epsilon)
        {
            Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_SOLISMISSIO", 1f - solisMissioActiveTime / solisMissioActiveTimeMax);
        }
        else
        {
            Networkowner.unitAvatar.SetEffectHUDFillAmount(GetWeaponHUDID() + "_SOLISMISSIO", 1f);
        }
    }

    /// <summary>
    /// For strike swings, the strike event is attached only when flame eater stacks exist at
    /// creation. The stack-gathering event is always attached.
    /// </summary>
    protected override void BasicAttackCreated(int idx, ProjectileBase projectile)
    {
        switch(idx)
        {
            case 20:
                {
                    if(projectile)
                    {
                        MeleeCollision meleeCollision = projectile as MeleeCollision;
                        if(meleeCollision != null)
                        {
                            if(flameEaterStack > 0)
                            {
                                haetaeStrikeActive = true;
                                meleeCollision.AddAttackEvent(OnAttackUnit_HeataeStrike);
                            }
                            else
                            {
                                haetaeStrikeActive = false;
                            }

                            meleeCollision.AddAttackEvent(OnAttackUnit_FlameEater);
                        }
                    }
                }
                break;
        }

        base.BasicAttackCreated(idx, projectile);
    }

    /// <summary>
    /// Collects this owner's target debuffs on the victim, ends them, and turns their total stack
    /// count into flame eater stacks; debuffs from other attackers are left alone. Matches are
    /// gathered first, so RequestEnd is never called while Debuffs is being iterated.
    /// </summary>
    void OnAttackUnit_FlameEater(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (Networkowner == null || Networkowner.unitAvatar == null)
            return;

        UnitAvatar tUnitAvatar = victim as UnitAvatar;
        if (tUnitAvatar != null)
        {
            int stacks = 0;

            List<CharacterDebuff> foundDebuffs = new List<CharacterDebuff>();
            foreach (var debuff in tUnitAvatar.Debuffs)
            {
                if (debuff)
                {
                    if (debuff.CompareID(targetDebuffPrefab.ID))
                    {
                        foundDebuffs.Add(debuff);
                    }
                }
            }

            foreach (var debuff in foundDebuffs)
            {
                if (debuff.NetworkAttacker == Networkowner.unitAvatar)
                {
                    stacks += debuff.CurrentStack;
                    debuff.RequestEnd();
                }
            }

            if (stacks > 0)
            {
                NetworkflameEaterStack = flameEaterStack + stacks;
            }
        }
    }

    /// <summary>
    /// Spends all flame eater stacks in one explosion at the hit point. The damage scale is ratio /
    /// 100 * stacks, using the enhanced ratio once stacks reach the threshold; for example, ratio
    /// 50 with 6 stacks gives 3.
    /// </summary>
    void OnAttackUnit_HeataeStrike(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (Networkowner == null || Networkowner.unitAvatar == null)
            return;

        if (!haetaeStrikeActive)
            return;

        haetaeStrikeActive = false;

        Vector3 targetPos = damage.damagePoint;
        Vector3 targetDirection = targetPos - Networkowner.unitAvatar.transform.position;
        float multiplier = Networkowner.unitAvatar.TopdownRigidbody.Direction;

        int flameEaterRatio = KeywordDatabase.GetConstValue("flameEaterStackDamageRatio");
        if (flameEaterStack >= KeywordDatabase.GetConstValue("flameEaterStackEnhancedDamageStack"))
        {
            flameEaterRatio = KeywordDatabase.GetConstValue("flameEaterStackEnhancedDamageRatio");
        }

        float formula = (flameEaterRatio / 100f) * flameEaterStack;

        // The effect angle is the hit direction turned by 90 degrees plus up to 10 degrees of
        // jitter, scaled by the rigidbody's Direction value.
        float angle = BratavexUtility.GetAngle(targetDirection) - (90f + UnityEngine.Random.Range(-10f, 10f)) * multiplier;

        // The angle is sent as a short scaled by 70 and divided back on clients. This keeps about
        // 1/70 degree precision within roughly ±468 degrees.
        RpcCreateHeataeStrikeFx(targetPos, (short)(angle * 70f));
        CreateBasicAttackProjectileFullyManual(haetaeStrikeAttackExplosionFireData, 0, (Vector3)targetPos, BratavexUtility.GetVector3FromAngle(angle), null, 1f, 0, formula);

        NetworkflameEaterStack = 0;
    }

    [ClientRpc]
    public void RpcCreateHeataeStrikeFx(Vector2 position, short angle)
    {
        CreateBasicAttackSwingFxFullyManual(haetaeStrikeAttackExplosionFireData, position, new Vector3(0, 0, angle / 70f));
    }
}
