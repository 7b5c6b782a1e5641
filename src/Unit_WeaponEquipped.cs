/*
 * Drives a weapon-holding unit: attack start and stop calls press and release a
 * WeaponControllerSimple toward the current look position, and can spawn an attack warning that
 * Update keeps re-aiming until it despawns. Start turns each attackAnimationDatas entry into a
 * named trigger, and looping entries also get a _STOP trigger. RequestCustomSpriteAnimation sets
 * those triggers or the generic attack flag, and the transition criteria built by
 * SetAnimationTransition read them. OnStartServer registers damage and dash stats and forwards the
 * weapon's animation events as this class's events. CancelCurrentAction and its RPC counterpart
 * clear the warning, inputs, flags and triggers.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using Random = UnityEngine.Random;

public class Unit_WeaponEquipped : UnitAvatar
{
    /// <summary>
    /// Used by attackWarningType to pick the warning shape in StartAttack and Update: Melee gives
    /// an angled melee line, Range gives a line from the unit toward the look direction.
    /// </summary>
    public enum AttackType
    {
        Melee,
        Range,
    }
    
    [Header("Weapon Equipped Unit")]
    public bool canLookBack;

    [Header("Weapon")]
    public WeaponControllerSimple weaponController;

    [Header("Dash")]
    public int dashCount = 2;

    /// <summary>
    /// Each name is both a trigger key and an FSM state name. Looping entries add a NAME_STOP
    /// trigger and state, and entries with canLookBack add NAME_BACK states when the unit's
    /// canLookBack is on. Names must stay unique, including the _STOP suffix, because Start adds
    /// them to a dictionary that rejects duplicate keys.
    /// </summary>
    public List<AttackAnimationData> attackAnimationDatas = new List<AttackAnimationData>
    {
        new AttackAnimationData
        {
            name = "GREATSWORDSWING",
            canLookBack = true,
            isLoopAnimation = false,
        },
        new AttackAnimationData
        {
            name = "WHIRLWINDREADY",
            canLookBack = false,
            isLoopAnimation = true,
        },
    };
    
    /// <summary>
    /// Keyed by attack name and NAME_STOP. It is filled once in Start, set by
    /// RequestCustomSpriteAnimation and cleared by OnRpcCancelCurrentAction.
    /// </summary>
    private Dictionary<string, Trigger> attackAnimationTriggers = new Dictionary<string, Trigger>();
    public AttackType attackType;

    /// <summary>
    /// Set by the "Attack_Start" request and cleared by "Attack_Stop" or an RPC cancel; it controls
    /// entry to and exit from the generic ATTACK and ATTACK_BACK states.
    /// </summary>
    private bool attackingAnimationRequest;
    /// <summary>
    /// Press-state guards: repeated start or stop calls become no-ops, so the weapon never gets two
    /// downs or two ups in a row.
    /// </summary>
    private bool isAttackButtonDown;
    private bool isSubAttackButtonDown;

    [Header("Warning")] 
    public bool showAttackWarning = true;
    
    [Header("MeleeWarning")]
    public float meleeWarningTime = 1.5f;
    public Vector2 meleeWarningArea = new Vector2(2, 3);

    [Header("RangeWarning")]
    public float rangeWarningDistance = 3.0f;
    
    /// <summary>
    /// Chooses which warning StartAttack spawns and which typed field Update re-aims. Keep it fixed
    /// while a warning is live, because Update calls the setter on the field that matches this
    /// value.
    /// </summary>
    public AttackType attackWarningType;
    
    private void InitializeAttackAnimationTriggers()
    {
        // Dictionary.Add throws on a repeated key, so this must run only once per instance. With
        // the default entries it creates three triggers: GREATSWORDSWING, WHIRLWINDREADY and
        // WHIRLWINDREADY_STOP.
        foreach (var data in attackAnimationDatas)
        {
            attackAnimationTriggers.Add(data.name, new Trigger(false));

            if (data.isLoopAnimation)
            {
                attackAnimationTriggers.Add(data.name + "_STOP", new Trigger(false));
            }
        }
    }

    public bool CheckAttackAnimation(string name)
    {
        // An unregistered name returns false instead of throwing, so criteria can safely ask about
        // names that have no trigger.
        return attackAnimationTriggers.ContainsKey(name) && attackAnimationTriggers[name].IsTriggered();
    }
    
    /// <summary>
    /// warningInstance is the pooled handle used to check spawn state and to despawn; the matching
    /// typed field, meleeWarning or rangeWarning, is what Update re-aims.
    /// </summary>
    private UI_ObjectPoolable warningInstance = null;
    private UI_AOEWarning_MeleeAttackLine meleeWarning = null;
    private UI_AOEWarning_RangeAttackLine rangeWarning = null;

    protected override void Start()
    {
        base.Start();
        InitializeAttackAnimationTriggers();
    }

    protected override void Update()
    {
        base.Update();
        
        /// 예고 UI는 이 프로퍼티에 의해서만 변한다.
        /// 멀티에서도 각자의 커서 쳐다보는 위치를 변수로 들고있어야 한다.
        /// 허나 AI에서는 Update의 주체가 서버이고, 이는 연동이 되어 있지 않다.
        /// 따라서 조건문으로 분기한다.
        if (warningInstance)
        {
            // Once the pooled warning reports that it is no longer spawned, all three references
            // are dropped so this unit stops steering that pool object.
            if (warningInstance.IsSpawned)
            {
                // Vector from the unit to the look point. The Vector2 look position gets z = 0, so
                // a unit at (1,1,0) looking at (4,5) gives (3,4,0).
                var setPosition = (Vector3)CurrentLookingPosition - transform.position;
                
                
                switch (attackWarningType)
                {
                    case AttackType.Melee:
                        meleeWarning.SetAngle(BratavexUtility.GetAngle(setPosition));
                        break;
        
                    case AttackType.Range:
                        // The line always ends 3 units out along the look direction. With the
                        // offset (3,4,0) from (1,1,0), the normalized direction is (0.6,0.8), so
                        // the end point is (2.8,3.4,0).
                        rangeWarning.SetFromTo(transform.position, transform.position + setPosition.normalized * 3);
                        break;
                } 
            }
            else
            {
               warningInstance = null;
               meleeWarning = null;
               rangeWarning = null;
            }
        }

        // Pushed every frame, with or without a warning, so the weapon's client-side aim follows
        // the look point.
        weaponController.aimedPositionClientside = CurrentLookingPosition;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // The single attack value seeds all four damage types, and dashCount seeds the dash stat.
        AddCustomStat(ECustomStat.PhysicalDamage, attack);
        AddCustomStat(ECustomStat.FireDamage, attack);
        AddCustomStat(ECustomStat.IceDamage, attack);
        AddCustomStat(ECustomStat.LightningDamage, attack);
        AddCustomStat(ECustomStat.DashCount, dashCount);

        // Subscribed here and removed in OnStopServer; these two calls must stay paired, or each
        // event is forwarded more than once.
        weaponController.OnEndAttackAnimation += OnEndAttackAnimation;
        weaponController.OnBeginAttackAnimation += OnBeginAttackAnimation;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();

        weaponController.OnEndAttackAnimation -= OnEndAttackAnimation;
        weaponController.OnBeginAttackAnimation -= OnBeginAttackAnimation;
    }

    public void EquipWeapon(WeaponEntity weapon)
    {
        weaponController.EquipWeapon(false, weapon.id, false);
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        // Transition criteria are lambdas that run later, so they read the live aim, input and
        // trigger state rather than values from build time.
        var metadata = base.SetAnimationTransition();

        // With canLookBack, idle, move and attack states each have a _BACK twin, chosen by
        // weaponController.isUpsideAimed. The first four transitions swap between twins whenever
        // the aim flips.
        if (canLookBack)
        {
            metadata.Add(new FSMTransitionMetadata("IDLE_BACK", "IDLE", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed), false));
            metadata.Add(new FSMTransitionMetadata("IDLE", "IDLE_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed), false));
            metadata.Add(new FSMTransitionMetadata("MOVE_BACK", "MOVE", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed), false));
            metadata.Add(new FSMTransitionMetadata("MOVE", "MOVE_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed), false));
            
            // Starting to move needs ground contact and movement input, but stopping needs only
            // the loss of input.
            metadata.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && TopdownRigidbody.IsGrounded && IsAvailableMoveByInput), false));
            metadata.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && !IsAvailableMoveByInput), false));
            
            metadata.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !attackingAnimationRequest), false));
            
            metadata.Add(new FSMTransitionMetadata("IDLE_BACK", "MOVE_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && TopdownRigidbody.IsGrounded && IsAvailableMoveByInput), false));
            metadata.Add(new FSMTransitionMetadata("MOVE_BACK", "IDLE_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && !IsAvailableMoveByInput), false));
            
            metadata.Add(new FSMTransitionMetadata("IDLE_BACK", "ATTACK_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("MOVE_BACK", "ATTACK_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("ATTACK_BACK", "IDLE_BACK", new FSMTransitionCriteria(() => !attackingAnimationRequest), false));

            // Each lambda captures its own iteration's data, because C# foreach variables are
            // per-iteration, so every criterion checks its own entry's name.
            foreach (var data in attackAnimationDatas)
            {
                if (data.canLookBack)
                {
                    // For GREATSWORDSWING (canLookBack, not looping): IDLE and MOVE go to
                    // GREATSWORDSWING when not upside-aimed, and IDLE_BACK and MOVE_BACK go to
                    // GREATSWORDSWING_BACK when upside-aimed. Both use the same GREATSWORDSWING
                    // trigger, then return to IDLE or IDLE_BACK through an always-true transition
                    // flagged true.
                    metadata.Add(new FSMTransitionMetadata("IDLE", data.name, new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("MOVE", data.name, new FSMTransitionCriteria(() => !weaponController.isUpsideAimed && CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("IDLE_BACK", data.name + "_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("MOVE_BACK", data.name + "_BACK", new FSMTransitionCriteria(() => weaponController.isUpsideAimed && CheckAttackAnimation(data.name)), false));

                    if (!data.isLoopAnimation)
                    {
                        metadata.Add(new FSMTransitionMetadata(data.name, "IDLE", new FSMTransitionCriteria(() => true), true));
                        metadata.Add(new FSMTransitionMetadata(data.name + "_BACK", "IDLE_BACK", new FSMTransitionCriteria(() => true), true));
                    }
                    else
                    {
                        // Looping states leave only when the NAME_STOP trigger is set. The _BACK
                        // state moves to NAME_STOP_BACK on that same trigger, because no separate
                        // _BACK trigger exists.
                        metadata.Add(new FSMTransitionMetadata(data.name, data.name + "_STOP", new FSMTransitionCriteria(() => CheckAttackAnimation(data.name + "_STOP")), false));
                        metadata.Add(new FSMTransitionMetadata(data.name + "_BACK", data.name + "_STOP_BACK", new FSMTransitionCriteria(() => CheckAttackAnimation(data.name + "_STOP")), false));
                        metadata.Add(new FSMTransitionMetadata(data.name + "_STOP", "IDLE", new FSMTransitionCriteria(() => true), true));
                        metadata.Add(new FSMTransitionMetadata(data.name + "_STOP_BACK", "IDLE_BACK", new FSMTransitionCriteria(() => true), true));
                    }
                }
                else
                {
                    // Entries without canLookBack have one front-facing state, entered from all
                    // four idle and move states. For WHIRLWINDREADY the path is WHIRLWINDREADY,
                    // then WHIRLWINDREADY_STOP on its _STOP trigger, then IDLE, even when it began
                    // from a _BACK state.
                    metadata.Add(new FSMTransitionMetadata("IDLE", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("MOVE", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("IDLE_BACK", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                    metadata.Add(new FSMTransitionMetadata("MOVE_BACK", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));

                    if (!data.isLoopAnimation)
                    {
                        metadata.Add(new FSMTransitionMetadata(data.name, "IDLE", new FSMTransitionCriteria(() => true), true));
                    }
                    else
                    {
                        metadata.Add(new FSMTransitionMetadata(data.name, data.name + "_STOP", new FSMTransitionCriteria(() => CheckAttackAnimation(data.name + "_STOP")), false));
                        metadata.Add(new FSMTransitionMetadata(data.name + "_STOP", "IDLE", new FSMTransitionCriteria(() => true), true));
                    }
                }
            }
        }
        else
        {
            // Without canLookBack no facing is checked. Attack entries can still be reached from
            // IDLE_BACK and MOVE_BACK, and they always return to IDLE.
            metadata.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded && IsAvailableMoveByInput), false));
            metadata.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false));
            
            metadata.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => attackingAnimationRequest), false));
            metadata.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !attackingAnimationRequest), false));
            
            foreach (var data in attackAnimationDatas)
            {
                metadata.Add(new FSMTransitionMetadata("IDLE", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                metadata.Add(new FSMTransitionMetadata("MOVE", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                metadata.Add(new FSMTransitionMetadata("IDLE_BACK", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));
                metadata.Add(new FSMTransitionMetadata("MOVE_BACK", data.name, new FSMTransitionCriteria(() => CheckAttackAnimation(data.name)), false));

                if (!data.isLoopAnimation)
                {
                    metadata.Add(new FSMTransitionMetadata(data.name, "IDLE", new FSMTransitionCriteria(() => true), true));
                }
                else
                {
                    metadata.Add(new FSMTransitionMetadata(data.name, data.name + "_STOP", new FSMTransitionCriteria(() => CheckAttackAnimation(data.name + "_STOP")), false));
                    metadata.Add(new FSMTransitionMetadata(data.name + "_STOP", "IDLE", new FSMTransitionCriteria(() => true), true));
                }
            }
        }

        return metadata;
    }


    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        
        // Despawns any live warning and clears all three references so Update does not keep
        // re-aiming it.
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
            meleeWarning = null;
            rangeWarning = null;
        }

        steeringSpeed = 1.0f;
        
        // Both stops do nothing if their button is not held. The end-attack event below is still
        // raised when no attack was running, so its listeners must handle that case.
        StopAttack();
        StopSpecialAttack();
        
        // 무기 이펙트 중지는 무기의 각 공격에서 하게 됨
        onEndAttackAnimation?.Invoke();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        // Clears the flag and every trigger, _STOP ones included, so no attack transition
        // criterion can fire after a cancel.
        attackingAnimationRequest = false;
        
        foreach (var data in attackAnimationTriggers)
        {
            data.Value.SetValue(false);
        }
    }

    /// <summary>
    /// 모든 몬스터가 보유한 리스트
    /// </summary>
    public override void RequestCustomSpriteAnimation(string request)
    {
        // "Attack_Start" and "Attack_Stop" are reserved for the generic ATTACK state. Any other
        // string must match a registered trigger key, for example "WHIRLWINDREADY_STOP" ends the
        // whirlwind loop. Unknown names only log a warning.
        switch (request)
        {
            case "Attack_Start": attackingAnimationRequest = true; break;
            case "Attack_Stop": attackingAnimationRequest = false; break;
            
            // 각 몬스터별 보유 리스트
            default:
                if (attackAnimationTriggers.ContainsKey(request))
                {
                    attackAnimationTriggers[request].SetValue(true);
                }
                else
                {
                    Debug.LogWarning("커스텀 스프라이트 애니메이션 지정되지 않음 : " + request);
                }
                break;
        }
    }

    public void StartAttack(float expectedReleaseTriggerTime)
    {
        // A second press while the button is held is ignored, so neither the weapon nor the
        // warning restarts.
        if (isAttackButtonDown)
        {
            return;
        }
        
        isAttackButtonDown = true;

        attackPhase = EMonsterAttackPhase.Ready;
        
        // The weapon receives the direction to the look point as a 2D offset, not the absolute
        // position.
        weaponController.AttackButtonDown(CurrentLookingPosition - (Vector2)transform.position, 0);

        if (!showAttackWarning)
        {
            return;
        }

        // Any earlier warning is despawned before a new one is spawned, so each unit has at most
        // one live warning.
        if (warningInstance != null)
        {
            warningInstance.Despawn();
            warningInstance = null;
        }

        // Without a CombatManager the warning is always shown; otherwise the manager decides for
        // this unit.
        var isVisibleToHuman = !CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this);
        if (isVisibleToHuman)
        {
            var setPosition = (Vector3)CurrentLookingPosition - transform.position;
            
            switch (attackWarningType)
            {
                case AttackType.Melee:
                    meleeWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, meleeWarningArea, BratavexUtility.GetAngle(setPosition), meleeWarningTime, 0.5f, AOEWarningFactory.HostileWarningColor);
                    warningInstance = meleeWarning;
                    break;
    
                case AttackType.Range:
                    // The range warning spans 3 units along the look direction and takes
                    // expectedReleaseTriggerTime; only this branch uses that parameter.
                    rangeWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + setPosition.normalized * 3, AOEWarningFactory.HostileWarningColor, expectedReleaseTriggerTime);
                    warningInstance = rangeWarning;
                    break;
            }
        }
    }

    public void StopAttack()
    {
        // Does nothing without a prior StartAttack. It releases the weapon but leaves any live
        // warning in place until CancelCurrentAction runs or the pool despawns it.
        if (!isAttackButtonDown)
        {
            return;
        }

        isAttackButtonDown = false;

        attackPhase = EMonsterAttackPhase.None;
        
        weaponController.AttackButtonUp();
    }

    public void StartSpecialAttack()
    {
        if (isSubAttackButtonDown)
        {
            return;
        }

        isSubAttackButtonDown = true;
        
        // attackPhase is shared with the main attack, so stopping either one sets it to None even
        // while the other is still held.
        attackPhase = EMonsterAttackPhase.Ready;
        
        weaponController.SubAttackButtonDown(CurrentLookingPosition - (Vector2)transform.position);
    }

    public void StopSpecialAttack()
    {
        if (!isSubAttackButtonDown)
        {
            return;
        }

        isSubAttackButtonDown = false;
        
        attackPhase = EMonsterAttackPhase.None;
        
        weaponController.SubAttackButtonUp();
    }

    public override bool Weaved() { return true; }

    #region Animation Event

    public event Action onBeginAttackAnimation;
    public event Action onEndAttackAnimation;

    public void OnBeginAttackAnimation(int swingId)
    {
        // swingId is not forwarded, so listeners learn only that a swing began.
        onBeginAttackAnimation?.Invoke();
    }

    public void OnEndAttackAnimation()
    {
        onEndAttackAnimation?.Invoke();
    }

    #endregion

    public override void UpdateFollowerTransparency(int ownerIndex)
    {
        base.UpdateFollowerTransparency(ownerIndex);

        // Option levels map to weapon alpha: 1 gives 0.5, 2 gives 0.15, 3 gives 0, and anything
        // else gives 1. ownerIndex 0 reads PartyMemberFX (default 1, so alpha 0.5 when unset), 1
        // reads MyFX (default 0, fully opaque), and any other index keeps 0.
        var transparency = 0;
        if (ownerIndex == 0)
        {
            transparency = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
        }
        else if (ownerIndex == 1)
        {
            transparency = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
        }

        // Every link down to the sprite renderer is checked, so a unit without an equipped weapon
        // body skips the tint without error.
        if (weaponController &&
            weaponController.currentWeapon && 
            weaponController.currentWeapon.mainWeaponBody &&
            weaponController.currentWeapon.mainWeaponBody.weaponSpriteRenderer)
        {
            switch (transparency)
            {
                case 1:
                    weaponController.currentWeapon.mainWeaponBody.weaponSpriteRenderer.color = new Color(1f, 1f, 1f, 0.5f);
                    break;
                case 2:
                    weaponController.currentWeapon.mainWeaponBody.weaponSpriteRenderer.color = new Color(1f, 1f, 1f, 0.15f);
                    break;
                case 3:
                    weaponController.currentWeapon.mainWeaponBody.weaponSpriteRenderer.color = new Color(1f, 1f, 1f, 0f);
                    break;
                default:
                    weaponController.currentWeapon.mainWeaponBody.weaponSpriteRenderer.color = new Color(1f, 1f, 1f, 1f);
                    break;
            }
        }
    }

    [Serializable]
    public struct AttackAnimationData
    {
        public string name;
        public bool canLookBack;
        public bool isLoopAnimation;
    }
}
