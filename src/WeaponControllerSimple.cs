/*
 * Runs a networked avatar's weapon. Each frame on clients it turns the shoulders toward the aim,
 * and it sends attack, sub-attack and reload input to the server, either directly on the host or
 * through a Command, and on to the equipped WeaponSimple. Attacks follow a fixed order: a Begin
 * call stores the swing id and blocks movement once, Create calls spawn fx everywhere and
 * projectiles only on the server, and EndAttckAnimation releases the block and resets the shared
 * state. Magic casting stores six callbacks from CastButtonDownServerside and runs them either
 * from the MagicEventAnimation handlers or, when there is no cast animation, from a small phase
 * machine in Update. Server-side timers also end parry and fury invincibility.
 */
#pragma warning disable 0618
using UnityEngine;
using Mirror;
using System;
using System.Collections.Generic;
using FMODUnity;
using Steamworks;
using System.Runtime.InteropServices;

/// <summary>
/// Most state changes happen only where isServer is true, and clients see them through SyncVars and
/// ClientRpcs. On a host both the server and client branches of a method run.
/// </summary>
public class WeaponControllerSimple : NetworkBehaviour, IAvatarStuckModule, ICastAnimation {
    /// <summary>
    /// Reported to clients when an equip request is refused. RpcEquipWeaponFailed only ever sends
    /// Failed_OnlyCanUseDefaultWeapon.
    /// </summary>
    public enum EWeaponEquipResult {
        Success = 0,
        Failed_OnlyCanUseDefaultWeapon,
    }

    [Header("Animator")]
    public Animator animator;

    public StudioEventEmitter attackDashSoundEvent = null;
    public GameObject iceDashFxPrefab = null;
    public StudioEventEmitter iceDashSoundEvent = null;

    [Header("Weapon")]
    public readonly SyncList<int> weaponSlotIDs = new();
    /// <summary>
    /// Checks such as HasWeapon use Unity's implicit bool conversion, so a destroyed weapon counts
    /// as absent. LocalUnequipWeapon sets it back to null.
    /// </summary>
    public WeaponSimple currentWeapon;
    public string currentWeaponForm = "";

    /// <summary>
    /// Layer 0 stands for "no weapon layer": SetWeaponAnimationLayer never changes the weight or
    /// the Enabled bool of layer 0.
    /// </summary>
    private int currentWeaponAnimationLayer = 0;
    public bool onlyCanUseDefaultWeapon = false;

    [Header("Shoulder")]
    public WeaponShoulder shoulder;
    public WeaponShoulder subShoulder;
    public Transform mainWeaponParent;
    public Transform subWeaponParent;
    public bool canTurnAround = false;
    public bool isUpsideAimed = false;

    [Header("Aim")]
    [SyncVar] public Vector3 attackDirection = Vector3.zero;

    /// <summary>
    /// Writing through this property goes through Mirror's SyncVar setter with dirty bit 1, so the
    /// change is marked for replication.
    /// </summary>
    public Vector3 NetworkattackDirection
    {
        get => attackDirection;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref attackDirection, 1uL, null);
    }

    [SyncVar] public bool attackDirectionAiming = false;

    /// <summary>
    /// Same as NetworkattackDirection, but with dirty bit 2.
    /// </summary>
    public bool NetworkattackDirectionAiming
    {
        get => attackDirectionAiming;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref attackDirectionAiming, 2uL, null);
    }

    /// <summary>
    /// A world-space aim point. Update aims at it while no swing or cast is running, and AttackDash
    /// and AttackDash_Input read it on the server.
    /// </summary>
    public Vector3 aimedPositionClientside = Vector3.zero;

    [Header("Swing")]
    [SyncVar] public int currentWeaponSwing = -1;

    /// <summary>
    /// Empty means no input buffer is allowed. Every Begin and End path, and CancelAction, clear
    /// it.
    /// </summary>
    public string allowedInputBufferName = "";
    private bool isGuardEnabled = false;

    [Header("Magic")]
    public WeaponShoulder magicShoulder;

    private bool isCastAnimationRunning = false;
    /// <summary>
    /// -1 is idle. 0 waits each frame for the channeling result. 1 keeps firing until the magic
    /// reports it is no longer in use. Only CastButtonDownServerside moves it out of -1.
    /// </summary>
    private int nonAnimationCastPhase = -1;
    public bool IsCastAnimationRunning => isCastAnimationRunning;

    [Header("Components")]
    public UnitAvatar unitAvatar;

    /// <summary>
    /// When false, Update keeps only the horizontal part of the aim, so the avatar turns left or
    /// right without tilting.
    /// </summary>
    [SyncVar] public bool aimSync = true;
    /// <summary>
    /// A replicated charge value for the UI. LocalEquipWeapon resets it to 0 for each new weapon.
    /// </summary>
    [SyncVar] public float chargingRatioForUI = 0f;

    /// <summary>
    /// Same as NetworkattackDirection, but with dirty bit 16.
    /// </summary>
    public float NetworkchargingRatioForUI
    {
        get => chargingRatioForUI;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chargingRatioForUI, 16uL, null);
    }

    [Header("Attack Dash")]
    public GameObject[] attackDashFxPrefabsByDirection = new GameObject[0];

    public Action<WeaponSimple> OnWeaponEquippeedServerside = null;

    public Action<EWeaponEquipResult> OnWeaponEquippFailedClientside = null;
    public Action<WeaponSimple> OnWeaponEquippeedClientside = null;

    public Action<CombatBehaviour, DamageInstance, ProjectileBase> OnBasicAttack = null;
    public Action<CombatBehaviour, DamageInstance, ProjectileBase> OnDashAttack = null;
    public Action<CombatBehaviour, DamageInstance, ProjectileBase> OnSpecialAttack = null;

    public Action<bool, ProjectileBase> OnSwingCreated = null;
    public Action<ProjectileBase> OnSwingCreated_Dash = null;
    public Action<ProjectileBase> OnSwingCreated_Special = null;

    public Action<int> OnBeginAttackAnimation = null;
    public Action OnEndAttackAnimation = null;
    public Action OnBeginDashAttackAnimation = null;
    public Action<int> OnBeginSpecialAttackAnimation = null;
    public Action OnEndSpecialAttackAnimation = null;

    public Action<int> OnBaisAttackSwing = null;
    public Action<int> OnSpecialAttackSwing = null;

    /// <summary>
    /// These six callbacks hold a single cast. Each assignment replaces the previous handler rather
    /// than adding to it. CancelAction and MagicEventAnimation_EndCast set them all back to null.
    /// </summary>
    private event Action MagicEvent_BeginCast;
    private event Func<EChannelingType> MagicEvent_IsChannelingMagic;
    private event Action<Vector2> MagicEvent_StartFire;
    private event Func<bool> MagicEvent_IsUsingMagic;
    private event Action MagicEvent_StopFire;
    private event Action MagicEvent_EndCast;

    [Header("Fury Invincible")]
    public float furyInvincibleTime = 0.18f;
    /// <summary>
    /// Counts up from minus the client latency, so the window lasts for the configured time plus
    /// that latency.
    /// </summary>
    private float furyInvincibleTimer;
    private bool isFuryInvincibleApplied = false;

    [Header("Parry Invincible")]
    public float parryInvincibleTime = 0.18f;
    private float parryInvincibleTimer;
    private bool isParryInvincibleApplied = false;

    [Header("External Force Immobilize")]
    private bool isExternalForceImmobilizeAppliedClientside = false;

    /// <summary>
    /// Makes sure unitAvatar.blockMoveByInput goes up at most once per swing and comes down exactly
    /// once in EndAttckAnimation.
    /// </summary>
    private bool moveBlockedFromServer = false;

    [Header("MP Consumed Special Attack")]
    public int mpConsumedAttackTriggerFromAnimationValue = 0;

    #region Common
    public void SetMpConsumedAttackTriggerFromAnimationValue(int value) {
        mpConsumedAttackTriggerFromAnimationValue = value;
    }

    public void ResetMpConsumedAttackTriggerFromAnimation() {
        mpConsumedAttackTriggerFromAnimationValue = 0;
    }

    public bool IsMpConsumedAttack() {
        return mpConsumedAttackTriggerFromAnimationValue > 0;
    }

    /// <summary>
    /// Points both shoulders and the magic shoulder at a world point and sets the body's facing
    /// from the sign of the horizontal offset. For example, with the avatar at (0,0), an aim at
    /// (3,-2) and canTurnAround true, aimUpside is false and Direction is 3.
    /// </summary>
    public void Aim(Vector2 aimPoint) {
        var angle = BratavexUtility.GetAngle(aimPoint, transform.position);

        // Avatars that cannot turn around always use the upside pose.
        var aimUpside = (!canTurnAround || aimPoint.y > transform.position.y);
        unitAvatar.TopdownRigidbody.Direction = aimPoint.x - transform.position.x;
        shoulder.aimedPosition = aimPoint;
        shoulder.transform.eulerAngles = new Vector3(0f, 0f, angle);
        shoulder.Aim(aimUpside);
        subShoulder.Aim(aimUpside);
        magicShoulder.transform.eulerAngles = new Vector3(0f, 0f, angle);
        isUpsideAimed = aimUpside;
    }

    /// <summary>
    /// Client side: aim from the local aim point when idle, or from the synced attackDirection
    /// during a swing or cast. The rest runs wherever the cast phase machine was started.
    /// </summary>
    private void Update() {
        if (isClient) {
            if (aimSync) {
                if (currentWeaponSwing == -1 && !isCastAnimationRunning) {
                    Aim(aimedPositionClientside);
                }
                else {
                    // During a swing the aim follows attackDirection, so every client draws the
                    // swing along the direction the server used.
                    Aim(transform.position + attackDirection);
                }
            }
            else {
                if (currentWeaponSwing == -1 && !isCastAnimationRunning) {
                    // With aimSync off, the vertical offset is dropped. An offset of (2,5) aims at
                    // position + (2,0).
                    var diff = aimedPositionClientside - transform.position;
                    var aimPosition = transform.position + new Vector3(diff.x, 0f, 0f);
                    Aim(aimPosition);
                }
                else {
                    var aimPosition = transform.position + new Vector3(attackDirection.x, 0f, 0f);
                    Aim(aimPosition);
                }
            }
        }

        // Phase 0 polls the channeling result every frame. A missing callback counts as Cancel.
        // Any other result, such as Channeling, leaves the phase at 0 so the check repeats next
        // frame.
        if (nonAnimationCastPhase == 0) {
            EChannelingType channelingType;
            if (MagicEvent_IsChannelingMagic != null) {
                channelingType = MagicEvent_IsChannelingMagic();
            }
            else {
                channelingType = EChannelingType.Cancel;
            }

            if (channelingType == EChannelingType.Cancel) {
                MagicEvent_StopFire?.Invoke();
                MagicEvent_EndCast?.Invoke();
                nonAnimationCastPhase = -1;
            }
            else if (channelingType == EChannelingType.Success) {
                nonAnimationCastPhase = 1;
                // The phase is set before firing. MagicEventAnimation_StartFire only does anything
                // on the server, and it fires from magicShoulder.swingPoint.
                MagicEventAnimation_StartFire();
            }
        }
        else if (nonAnimationCastPhase == 1) {
            bool isUsingMagic;
            if (MagicEvent_IsUsingMagic != null) {
                isUsingMagic = MagicEvent_IsUsingMagic();
            }
            else {
                isUsingMagic = false;
            }

            if (!isUsingMagic) {
                MagicEvent_StopFire?.Invoke();
                MagicEvent_EndCast?.Invoke();
                nonAnimationCastPhase = -1;
            }
        }

        // The timers start negative, at minus the latency. Once they pass their time, the matching
        // dodge invincibility type is stopped exactly once.
        if (isServer) {
            if (isFuryInvincibleApplied) {
                furyInvincibleTimer += Time.deltaTime;
                if (furyInvincibleTimer >= furyInvincibleTime) {
                    isFuryInvincibleApplied = false;
                    unitAvatar.StopDodgeInvincible(EDodgeInvincibleType.Counter);
                }
            }

            if (isParryInvincibleApplied) {
                parryInvincibleTimer += Time.deltaTime;
                if (parryInvincibleTimer >= parryInvincibleTime) {
                    isParryInvincibleApplied = false;
                    unitAvatar.StopDodgeInvincible(EDodgeInvincibleType.Parry);
                }
            }
        }
    }

    public bool HasWeapon() {
        return currentWeapon;
    }

    public bool HasRangedWeapon() {
        return currentWeapon && currentWeapon.isRangedWeapon;
    }

    /// <summary>
    /// The swing is ended first so the movement block is released before anything else. The magic
    /// callbacks are cleared without calling EndCast. If the phase machine is at 0 or 1, the next
    /// Update then sees null callbacks and returns it to -1.
    /// </summary>
    public void CancelAction() {
        if (currentWeaponSwing != -1) {
            EndAttckAnimation();
        }

        if (isGuardEnabled) {
            StopGuard();
        }

        if (currentWeapon) {
            currentWeapon.CancelWeaponAction();
        }

        ResetMpConsumedAttackTriggerFromAnimation();

        isCastAnimationRunning = false;
        MagicEvent_BeginCast = null;
        MagicEvent_IsChannelingMagic = null;
        MagicEvent_StartFire = null;
        MagicEvent_IsUsingMagic = null;
        MagicEvent_StopFire = null;
        MagicEvent_EndCast = null;

        attackDirectionAiming = false;
        allowedInputBufferName = "";

        animator.SetBool(AnimHashContainer.Instance.WeaponMagic_ChannelingHash, false);
        animator.SetBool(AnimHashContainer.Instance.WeaponMagic_IsUsingHash, false);
        animator.ResetTrigger(AnimHashContainer.Instance.WeaponMagic_ChannelingFailedHash);
        // The Stuck trigger is set, while the sweep count, fury count, charging and guard
        // parameters are returned to their idle values.
        animator.SetTrigger(AnimHashContainer.Instance.StuckHash);
        animator.SetInteger(AnimHashContainer.Instance.SweepNumHash, 0);
        animator.SetInteger(AnimHashContainer.Instance.FuryNumHash, 0);
        animator.SetBool(AnimHashContainer.Instance.IsChargingHash, false);
        animator.SetBool(AnimHashContainer.Instance.GuardHash, false);
    }

    public void AddToWeaponSlot(int weaponID) {
        weaponSlotIDs.Add(weaponID);
    }

    public void RemoveFromWeaponSlot(int weaponID) {
        weaponSlotIDs.Remove(weaponID);
    }

    /// <summary>
    /// The host equips directly. A client sends a Command, which Mirror only accepts from the
    /// client that owns this object.
    /// </summary>
    public void EquipWeapon(bool fromTownObject, int weaponID, bool showFx = false) {
        if (isServer) {
            LocalEquipWeapon(fromTownObject, weaponID, showFx);
        }
        else {
            CmdEquipWeapon(fromTownObject, weaponID, showFx);
        }
    }

    [Command]
    private void CmdEquipWeapon(bool fromTownObject, int weaponID, bool showFx) {
        LocalEquipWeapon(fromTownObject, weaponID, showFx);
    }

    /// <summary>
    /// Refuses town-object weapons when only the default weapon is allowed. Otherwise it cancels
    /// the current action, removes the old weapon, instantiates the main prefab for the id, and
    /// spawns it before setting its owner.
    /// </summary>
    [Server]
    private void LocalEquipWeapon(bool fromTownObject, int weaponID, bool showFx) {
        if (onlyCanUseDefaultWeapon && fromTownObject) {
            RpcEquipWeaponFailed();
            return;
        }

        unitAvatar.CancelCurrentAction();

        if (currentWeapon) {
            LocalUnequipWeapon();
        }

        var entity = WeaponDatabase.FindWeaponById(weaponID);
        var newWeapon = Instantiate(entity.mainWeaponPrefab);
        var weapon = newWeapon.GetComponent<WeaponSimple>();
        weapon.SetEntity(entity.id);

        // If no client connection owns this avatar, the weapon is spawned with no owner. Otherwise
        // it is owned by the same connection as this avatar.
        if (connectionToClient == null) {
            NetworkServer.Spawn(newWeapon);
        }
        else {
            NetworkServer.Spawn(newWeapon, gameObject);
        }

        // Assigned after NetworkServer.Spawn, so the owner reference is set on an object that has
        // already been spawned.
        weapon.Networkowner = this;

        OnWeaponEquippeedServerside?.Invoke(weapon);

        chargingRatioForUI = 0f;

        RpcEquipWeapon(weapon);

        if (showFx) {
            var pos = unitAvatar.transform.position;
            var y = unitAvatar.TopdownActor.CenterYPos;
            RpcCreateWeaponEquipFx(pos, y);
        }

        if (unitAvatar.Inventory) {
            using (new GridInventory.Permission(unitAvatar.Inventory)) {
            }
        }
    }

    [ClientRpc]
    private void RpcEquipWeaponFailed() {
        OnWeaponEquippFailedClientside?.Invoke(EWeaponEquipResult.Failed_OnlyCanUseDefaultWeapon);
    }

    [ClientRpc]
    private void RpcCreateWeaponEquipFx(Vector3 pos, float y) {
        SpriteFx.Pool.Spawn("CommonExplosionFx", pos).SetBodyYPos(y);
    }

    [ClientRpc(includeOwner = true)]
    private void RpcEquipWeapon(WeaponSimple weapon) {
        OnWeaponEquippeedClientside?.Invoke(weapon);
    }

    public void UnequipWeapon() {
        if (isServer) {
            LocalUnequipWeapon();
        }
        else {
            CmdUnequipWeapon();
        }
    }

    [Command]
    private void CmdUnequipWeapon() {
        LocalUnequipWeapon();
    }

    /// <summary>
    /// Destroys the weapon across the network and raises the server event with null, so listeners
    /// see the avatar as unarmed.
    /// </summary>
    [Server]
    private void LocalUnequipWeapon() {
        unitAvatar.CancelCurrentAction();

        if (currentWeapon) {
            NetworkServer.Destroy(currentWeapon.gameObject);
            currentWeapon = null;
            OnWeaponEquippeedServerside?.Invoke(null);
        }
    }

    public void SetShoulderPositionScale(float scale) {
        
    }

    #endregion

    #region Attack
    /// <param name="dashAttack">-1 : 입력 까지 삭제</param>
    public void AttackButtonDown(Vector2 attackDirection, int dashAttack) {
        if (isServer) {
            if (currentWeapon) {
                if (currentWeapon.CanSetAttackDirection()) {
                    this.attackDirection = attackDirection;
                }
                currentWeapon.AttackButtonDown(dashAttack);
            }
            else {
                this.attackDirection = attackDirection;
            }
            // Golem charms copy both the press and the release of this button, but not of the sub
            // or reload buttons.
            GolemCharmsAttack(true);
        }
        else {
            CmdAttackButtonDown(attackDirection, dashAttack);
        }
    }

    [Command]
    private void CmdAttackButtonDown(Vector2 attackDirection, int dashAttack) {
        if (currentWeapon) {
            if (currentWeapon.CanSetAttackDirection()) {
                this.attackDirection = attackDirection;
            }
            currentWeapon.AttackButtonDown(dashAttack);
        }
        else {
            this.attackDirection = attackDirection;
        }
        GolemCharmsAttack(true);
    }

    public void AttackButtonUp() {
        if (isServer) {
            if (currentWeapon) {
                currentWeapon.AttackButtonUp();
            }
            GolemCharmsAttack(false);
        }
        else {
            CmdAttackButtonUp();
        }
    }

    [Command]
    private void CmdAttackButtonUp() {
        if (currentWeapon) {
            currentWeapon.AttackButtonUp();
        }
        GolemCharmsAttack(false);
    }

    // The golem charms attack while the attack button is held, on the server.
    private void GolemCharmsAttack(bool held) {
        // An avatar without an inventory has no charms to notify.
        if (!unitAvatar.Inventory) return;
        foreach (Charm_Basic charm in unitAvatar.Inventory.charms.Values) {
            if (charm is Charm_Golem golem) {
                if (held) golem.AttackButtonDownServer();
                else golem.AttackButtonUpServer();
            }
        }
    }

    /// <summary>
    /// Works like AttackButtonDown, but asks CanSetSubAttackDirection and does not notify golem
    /// charms.
    /// </summary>
    public void SubAttackButtonDown(Vector2 attackDirection) {
        if (isServer) {
            if (currentWeapon) {
                if (currentWeapon.CanSetSubAttackDirection()) {
                    this.attackDirection = attackDirection;
                }
                currentWeapon.SubAttackButtonDown();
            }
            else {
                this.attackDirection = attackDirection;
            }
        }
        else {
            CmdSubAttackButtonDown(attackDirection);
        }
    }

    [Command]
    private void CmdSubAttackButtonDown(Vector2 attackDirection) {
        if (currentWeapon) {
            if (currentWeapon.CanSetSubAttackDirection()) {
                this.attackDirection = attackDirection;
            }
            currentWeapon.SubAttackButtonDown();
        }
        else {
            this.attackDirection = attackDirection;
        }
    }

    public void SubAttackButtonUp() {
        if (isServer) {
            if (currentWeapon) {
                currentWeapon.SubAttackButtonUp();
            }
        }
        else {
            CmdSubAttackButtonUp();
        }
    }

    [Command]
    private void CmdSubAttackButtonUp() {
        if (currentWeapon) {
            currentWeapon.SubAttackButtonUp();
        }
    }

    public virtual bool HasReloadInput => false;

    /// <summary>
    /// Unlike the attack buttons, reload always overwrites attackDirection, whether or not a weapon
    /// is equipped.
    /// </summary>
    public void ReloadButtonDown(Vector2 attackDirection) {
        if (isServer) {
            this.attackDirection = attackDirection;
            if (currentWeapon) {
                currentWeapon.ReloadButtonDown();
            }
        }
        else {
            CmdReloadButtonDown(attackDirection);
        }
    }

    [Command]
    private void CmdReloadButtonDown(Vector2 attackDirection) {
        this.attackDirection = attackDirection;
        if (currentWeapon) {
            currentWeapon.ReloadButtonDown();
        }
    }

    public virtual void ReloadButtonUp() {
        if (isServer) {
            if (currentWeapon) {
                currentWeapon.ReloadButtonUp();
            }
        }
        else {
            CmdReloadButtonUp();
        }
    }

    [Command]
    private void CmdReloadButtonUp() {
        if (currentWeapon) {
            currentWeapon.ReloadButtonUp();
        }
    }

    /// <summary>
    /// Server only; a client call does nothing. It turns a world point into an offset: with the
    /// avatar at (1,1) and the point at (4,5), attackDirection becomes (3,4).
    /// </summary>
    public void SetAttackDirection(Vector2 attackPoint) {
        if (isServer) {
            this.attackDirection = attackPoint - (Vector2)transform.position;
        }
    }

    /// <summary>
    /// Stores the cast callbacks and the aim offset, then picks a path. With a cast animation and
    /// no MAGICQUICKCAST stack, it only sets the channeling bool and waits for the
    /// MagicEventAnimation handlers. Otherwise it starts the phase machine in Update and calls
    /// BeginCast right away.
    /// </summary>
    public void CastButtonDownServerside(SkillController skillController, Charm_Magic magic, Vector2 attackPoint, Action onBeginCast, Func<EChannelingType> isChannelingMagic, Action<Vector2> onStartFire, Func<bool> isUsingMagic, Action onStopFire, Action onEndCast) {
        MagicEvent_BeginCast = onBeginCast;
        MagicEvent_IsChannelingMagic = isChannelingMagic;
        MagicEvent_StartFire = onStartFire;
        MagicEvent_IsUsingMagic = isUsingMagic;
        MagicEvent_StopFire = onStopFire;
        MagicEvent_EndCast = onEndCast;

        var attackDirection = attackPoint - (Vector2)transform.position;
        this.attackDirection = attackDirection;

        // 캐스팅 애니메이션을 요구하는 경우, 마법이 아님.
        if (magic.ContainedMagic.requireCastingAnimation) {
            var quickCastStack = unitAvatar.GetCustomStatUnsafe("MAGICQUICKCAST");
            if (quickCastStack <= 0) {
                animator.SetBool(AnimHashContainer.Instance.WeaponMagic_ChannelingHash, true);
            }
            else {
                // The quick-cast path never sets isCastAnimationRunning, so
                // MagicEventAnimation_EndCast will not call EndCast for it. The phase machine ends
                // the cast instead.
                nonAnimationCastPhase = 0;
                MagicEvent_BeginCast?.Invoke();

                skillController.SkipCastMotion();
            }
        }
        else {
            nonAnimationCastPhase = 0;
            MagicEvent_BeginCast?.Invoke();
        }
    }

    /// <summary>
    /// Server: stores the swing id, blocks movement once, and starts the weapon's basic attack.
    /// Client: refreshes the animator speed. On a host both run.
    /// </summary>
    public void BeginAttackAnimation(int fireId) {
        if (fireId == -1) Debug.LogError("BeginAttackAnimationFullyManual : fireId == -1");
        if (isServer) {
            if (!string.IsNullOrEmpty(allowedInputBufferName)) {
                Debug.LogWarning("이미 Input Buffer 지정되어 있음. AllowInputBuffer 함수가 BeginAttackAnimation보다 먼저 실행되면 안됨 : " + allowedInputBufferName);
            }
            allowedInputBufferName = "";

            // This SyncVar change is what makes clients aim along attackDirection until the swing
            // ends.
            currentWeaponSwing = fireId;

            if (moveBlockedFromServer == false) {
                unitAvatar.blockMoveByInput++;
                moveBlockedFromServer = true;
            }

            OnBeginAttackAnimation?.Invoke(fireId);
            if (currentWeapon) {
                currentWeapon.StartBasicAttackAnimation(fireId);
            }
        }

        // 경직을 동기화 하기 위함.
        if (isClient) {
            UpdateAnimatorAttackSpeed();
        }
    }

    /// <summary>
    /// Only sets the swing id and raises the event. It leaves the input buffer, the movement block,
    /// the weapon and the animator speed unchanged.
    /// </summary>
    public void BeginAttackAnimationFullyManual(int fireId) {
        if (fireId == -1) Debug.LogError("BeginAttackAnimationFullyManual : fireId == -1");

        if (isServer) {
            currentWeaponSwing = fireId;
            OnBeginAttackAnimation?.Invoke(fireId);
        }
    }

    /// <summary>
    /// Also stops any running dash and calls the weapon's client-side dash hook before updating the
    /// animator speed.
    /// </summary>
    public void BeginDashAttackAnimation(int fireId) {
        if (fireId == -1) Debug.LogError("BeginDashAttackAnimation : fireId == -1");

        if (isServer) {
            allowedInputBufferName = "";

            currentWeaponSwing = fireId;
            if (moveBlockedFromServer == false) {
                unitAvatar.blockMoveByInput++;
                moveBlockedFromServer = true;
            }

            unitAvatar.CurrentDashModule.StopDash(true);

            OnBeginDashAttackAnimation?.Invoke();
            if (currentWeapon) {
                currentWeapon.StartDashAttackAnimation(fireId);
            }
        }

        if (isClient) {
            if (currentWeapon) {
                currentWeapon.StartDashAttackAnimationClient(fireId);
            }

            UpdateAnimatorAttackSpeed();
        }
    }

    /// <summary>
    /// Uses the special attack speed instead of the basic attack speed.
    /// </summary>
    public void BeginSpecialAttackAnimation(int fireId) {
        if (fireId == -1) Debug.LogError("BeginSpecialAttackAnimation : fireId == -1");

        if (isServer) {
            allowedInputBufferName = "";

            currentWeaponSwing = fireId;

            if (moveBlockedFromServer == false) {
                unitAvatar.blockMoveByInput++;
                moveBlockedFromServer = true;
            }

            OnBeginSpecialAttackAnimation?.Invoke(fireId);
            if (currentWeapon) {
                currentWeapon.StartSpecialAttackAnimation(fireId);
            }
        }

        if (isClient) {
            UpdateAnimatorSpecialAttackSpeed();
        }
    }

    public void BeginSpecialAttackAnimationFullyManual(int fireId) {
        if (fireId == -1) Debug.LogError("BeginSpecialAttackAnimationFullyManual : fireId == -1");

        if (isServer) {
            currentWeaponSwing = fireId;
            OnBeginSpecialAttackAnimation?.Invoke(fireId);
        }
    }

    /// <summary>
    /// Returns at once when no swing is running, so a second call does nothing. Clients also pass
    /// through without changes, since all the work is server-only. SweepNum is reset and every
    /// client is asked to stop the attack sprite animations.
    /// </summary>
    public void EndAttckAnimation() {
        if (currentWeaponSwing == -1) return;

        if (isServer) {
            ResetMpConsumedAttackTriggerFromAnimation();

            allowedInputBufferName = "";

            currentWeaponSwing = -1;
            if (moveBlockedFromServer == true) {
                unitAvatar.blockMoveByInput--;
                moveBlockedFromServer = false;
            }

            OnEndAttackAnimation?.Invoke();
            SetAnimationInt(AnimHashContainer.Instance.SweepNumHash, 0);

            RpcEndAttackAnimation();

            if (currentWeapon) {
                currentWeapon.EndAttackAnimation();
            }
        }
    }

    /// <summary>
    /// Only clears the swing id and raises the event. moveBlockedFromServer and blockMoveByInput
    /// stay as they are, just as the FullyManual begin methods leave them.
    /// </summary>
    public void EndAttackAnimationFullyManual() {
        if (currentWeaponSwing == -1) return;

        if (isServer) {
            currentWeaponSwing = -1;
            OnEndAttackAnimation?.Invoke();
        }
    }

    [ClientRpc]
    private void RpcEndAttackAnimation() {
        unitAvatar.RequestCustomSpriteAnimation("Attack_Stop");
        unitAvatar.RequestCustomSpriteAnimation("GreatSwordSweep_Stop");
    }

    /// <summary>
    /// Must be called after the Begin method, since every Begin path clears this name.
    /// </summary>
    public void AllowInputBuffer(string bufferName) {
        allowedInputBufferName = bufferName;
    }

    /// <summary>
    /// The fx is created on every peer that has a weapon. The projectile is created only on the
    /// server, along the synced attackDirection and using the weapon's shared target list for this
    /// index.
    /// </summary>
    public void CreateBasicAttackSwing(int idx = 0) {
        if (currentWeapon) {
            currentWeapon.CreateBasicAttackSwingFx(idx, "");
        }

        if (isServer) {
            var param = currentWeapon.GetBasicAttackParameter(idx);
            var sharedTargetList = currentWeapon.GetBasicAttackSharedTargetList(idx);
            currentWeapon.CreateBasicAttackProjectile(idx, attackDirection, sharedTargetList, 1f, mpConsumedAttackTriggerFromAnimationValue, param);

            OnBaisAttackSwing?.Invoke(idx);
        }
    }

    /// <summary>
    /// Creates no fx, and uses the given direction and parameter string instead of attackDirection
    /// and the weapon's stored parameter.
    /// </summary>
    public void CreateBasicAttackSwing_ManualDirection(int idx, Vector2 direction, string parameter) {
        if (isServer) {
            var sharedTargetList = currentWeapon.GetBasicAttackSharedTargetList(idx);
            currentWeapon.CreateBasicAttackProjectile(idx, direction, sharedTargetList, 1f, mpConsumedAttackTriggerFromAnimationValue, parameter);

            OnBaisAttackSwing?.Invoke(idx);
        }
    }

    /// <summary>
    /// Fires from shoulder.swingPoint with an MP value supplied by the caller, not from the
    /// animation trigger.
    /// </summary>
    public void CreateBasicAttackSwingFullyManual(NewWeaponFireData data, int idx, Vector2 direction, int mpConsumed) {
        if (isServer) {
            var sharedTargetList = currentWeapon.GetBasicAttackSharedTargetList(idx);
            currentWeapon.CreateBasicAttackProjectileFullyManual(data, idx, shoulder.swingPoint.position, direction, sharedTargetList, 1f, mpConsumed, 1f);

            OnBaisAttackSwing?.Invoke(idx);
        }
    }

    /// <summary>
    /// The fx is rotated to match the shoulder. The server projectile starts at the weapon's dash
    /// fire position with no shared target list.
    /// </summary>
    public void CreateDashAttackSwing(int idx) {
        if (currentWeapon) {
            currentWeapon.CreateDashSwingFx(idx, currentWeapon.FirePosition_DashAttack(idx),
                shoulder.transform.eulerAngles);
        }

        if (isServer) {
            currentWeapon.CreateDashAttackProjectile(idx, currentWeapon.FirePosition_DashAttack(idx), attackDirection, null, 1f, 1f, mpConsumedAttackTriggerFromAnimationValue);
        }
    }

    public void CreateSpecialAttackSwing(int idx) {
        if (currentWeapon) {
            currentWeapon.CreateSpecialSwingFx(idx, currentWeapon.FirePosition_SpecialAttack(idx),
                shoulder.transform.eulerAngles);
        }

        if (isServer) {
            currentWeapon.CreateSpecialAttackProjectile(idx, currentWeapon.FirePosition_SpecialAttack(idx), attackDirection, null, 1f, 0, 0, mpConsumedAttackTriggerFromAnimationValue);

            OnSpecialAttackSwing?.Invoke(idx);
        }
    }

    /// <summary>
    /// Raises OnSpecialAttackSwing with -1 because no swing index is involved.
    /// </summary>
    public void CreateSpecialAttackSwingFullyManual(NewWeaponFireData data, Vector3 position, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget, float attackDashScale, int bonusDamage, int bonusDamagePercent, int mpConsumed) {
        if (isServer) {
            currentWeapon.CreateSpecialAttackProjectileFullyManual(data, position, aimedDelta, sharedTarget, attackDashScale, bonusDamage, bonusDamagePercent, mpConsumed);
            OnSpecialAttackSwing?.Invoke(-1);
        }
    }

    public void SetSortingOrder_MainWeapon(int order) {
        currentWeapon.SetSortingOrder_MainWeapon(order);
    }

    public void SetSortingOrder_SubWeapon(int order) {
        currentWeapon.SetSortingOrder_SubWeapon(order);
    }
    #endregion

    #region Magic
    /// <summary>
    /// These handlers run the callbacks stored by CastButtonDownServerside, on the server only.
    /// isCastAnimationRunning marks that BeginCast ran, so EndCast can later be called exactly
    /// once.
    /// </summary>
    public void MagicEventAnimation_BeginCast() {
        if (isServer) {
            isCastAnimationRunning = true;
            MagicEvent_BeginCast?.Invoke();
        }

        if (isClient) {
            UpdateAnimatorAttackSpeed();
        }
    }

    /// <summary>
    /// Channeling keeps the channeling bool on. Success turns it off without firing the failure
    /// trigger. Cancel, or a missing callback, turns it off and fires ChannelingFailed.
    /// </summary>
    public void MagicEventAnimation_CheckChannelingMagic() {
        if (isServer) {
            EChannelingType channelingType;
            if (MagicEvent_IsChannelingMagic != null) {
                channelingType = MagicEvent_IsChannelingMagic();
            }
            else {
                channelingType = EChannelingType.Cancel;
            }
            Debug.Log(channelingType);

            animator.SetBool(AnimHashContainer.Instance.WeaponMagic_ChannelingHash, channelingType == EChannelingType.Channeling);
            if (channelingType == EChannelingType.Cancel) {
                animator.SetTrigger(AnimHashContainer.Instance.WeaponMagic_ChannelingFailedHash);
            }
        }
    }

    public void MagicEventAnimation_StartFire() {
        if (isServer) {
            MagicEvent_StartFire?.Invoke(magicShoulder.swingPoint.position);
        }
    }

    public void MagicEventAnimation_CheckUsingMagic() {
        if (isServer) {
            bool isUsingMagic;
            if (MagicEvent_IsUsingMagic != null) {
                isUsingMagic = MagicEvent_IsUsingMagic();
            }
            else {
                isUsingMagic = false;
            }
            animator.SetBool(AnimHashContainer.Instance.WeaponMagic_IsUsingHash, isUsingMagic);
        }
    }

    public void MagicEventAnimation_StopFire() {
        if (isServer) {
            MagicEvent_StopFire?.Invoke();
        }
    }

    /// <summary>
    /// EndCast is only called when BeginCast ran through this path. The callbacks are cleared
    /// either way, so later events do nothing until the next cast.
    /// </summary>
    public void MagicEventAnimation_EndCast() {
        if (isServer) {
            if (isCastAnimationRunning) {
                isCastAnimationRunning = false;
                MagicEvent_EndCast?.Invoke();
            }

            MagicEvent_BeginCast = null;
            MagicEvent_IsChannelingMagic = null;
            MagicEvent_StartFire = null;
            MagicEvent_IsUsingMagic = null;
            MagicEvent_StopFire = null;
            MagicEvent_EndCast = null;
        }
    }
    #endregion

    #region Animation
    public void StartAttackMove(float speed) {
    }

    public void EndAttackMove() {
    }

    /// <summary>
    /// Server only. The parameter has the form "power/time" with an optional "/dash" at the end,
    /// for example "8/0.2/dash". Fewer than two parts means no dash. The velocity points from the
    /// avatar toward aimedPositionClientside.
    /// </summary>
    public void AttackDash(string param) {
        if (!isServer) {
            return;
        }

        var parameters = param.Trim().Split('/');
        if (parameters.Length < 2) {
            return;
        }

        var power = BratavexUtility.ParseToFloat(parameters[0]);
        var time = BratavexUtility.ParseToFloat(parameters[1]);

        var direction = (aimedPositionClientside - unitAvatar.transform.position).normalized;
        var velocity = direction * power;
        unitAvatar.SetAttackDash(velocity, EAttackDashCurveType.Deceleration, time);

        if (parameters.Length >= 3) {
            if (parameters[2] == "dash") {
                if (attackDashFxPrefabsByDirection.Length > 0) {
                    // Adds half a slice to the angle and wraps negatives, so that flooring picks
                    // the slice centred on the angle. With 8 prefabs, -10 becomes 12.5 (index 0),
                    // and -30 becomes 352.5 (index 7).
                    var angle = BratavexUtility.GetAngleFromVector(velocity);
                    var anglePerIdx = 360f / attackDashFxPrefabsByDirection.Length;
                    var angleOffset = anglePerIdx * 0.5f;
                    var defaultAngle = angle + angleOffset;
                    if (defaultAngle < 0) defaultAngle += 360;
                    // The offset angle is sent in the parameter the RPC uses to pick an index, and
                    // the raw angle in the one it uses for rotation.
                    RpcCreateAttackDashFx(defaultAngle, angle);
                }
            }
        }
    }

    [ClientRpc(includeOwner = true)]
    private void RpcCreateAttackDashFx(float angle, float defaultAngle) {
        if (attackDashFxPrefabsByDirection.Length > 0) {
            var anglePerIdx = 360f / attackDashFxPrefabsByDirection.Length;
            var index = Mathf.FloorToInt(angle / anglePerIdx);
            if (index >= attackDashFxPrefabsByDirection.Length) index = 0;

            var prefab = attackDashFxPrefabsByDirection[index];
            SpriteFx.Pool.Spawn(prefab, transform.position);
        }

        // 돌진은 Hook이라 항상 실행됨
        if (unitAvatar.GetCustomStatUnsafe("DEFLECTINGICE") > 0) {
            if (iceDashFxPrefab) {
                var fx = SpriteFx.Pool.Spawn(iceDashFxPrefab, transform.position);
                var euler = new Vector3(0f, 0f, defaultAngle);
                fx.SetRotation(euler);
                fx.SetBodyYPos(0.33f);
                fx.SetParent(transform);
                fx.SetTransparentOnMultiplayer(true, unitAvatar.isOwned ? 1 : 0);

                var scale = 1f + unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
                fx.SetScale(Vector3.one * scale);
            }

            if (iceDashSoundEvent) {
                iceDashSoundEvent.Play();
            }
        }
        else {
            if (attackDashSoundEvent) {
                attackDashSoundEvent.Play();
            }
        }
    }

    /// <summary>
    /// Like AttackDash, but it dashes along the movement input when there is any, falling back to
    /// the aim direction. A non-zero input is used as it is, so its length scales the velocity.
    /// </summary>
    public void AttackDash_Input(string param) {
        if (!isServer) {
            return;
        }

        var parameters = param.Trim().Split('/');
        if (parameters.Length < 2) {
            return;
        }

        var power = BratavexUtility.ParseToFloat(parameters[0]);
        var time = BratavexUtility.ParseToFloat(parameters[1]);

        var direction = (Vector2)(aimedPositionClientside - unitAvatar.transform.position).normalized;
        var inputDir = unitAvatar.Input.magnitude <= 0f ? direction : unitAvatar.Input;
        var velocity = inputDir * power;
        unitAvatar.SetAttackDash(velocity, EAttackDashCurveType.Deceleration, time);

        if (parameters.Length >= 3) {
            if (parameters[2] == "dash") {
                if (attackDashFxPrefabsByDirection.Length > 0) {
                    var angle = BratavexUtility.GetAngleFromVector(velocity);
                    var anglePerIdx = 360f / attackDashFxPrefabsByDirection.Length;
                    var angleOffset = anglePerIdx * 0.5f;
                    var defaultAngle = angle + angleOffset;
                    if (defaultAngle < 0) defaultAngle += 360;
                    RpcCreateAttackDashFx(defaultAngle, angle);
                }
            }
        }
    }

    /// <summary>
    /// isGuardEnabled stops a second activation while a guard is up. The client's latency is passed
    /// on as the prediction time.
    /// </summary>
    public void StartGuardCustomAngle(float angle) {
        if (isServer) {
            if (!isGuardEnabled) {
                isGuardEnabled = true;

                var predictionTime = BratavexNetworkManager.CalculateLatency(connectionToClient);
                Debug.Log($"Client Latency Time: {predictionTime}");
                unitAvatar.ActivateGuard(angle, true, predictionTime);
            }
        }
    }

    /// <summary>
    /// Same as StartGuardCustomAngle, but with a fixed argument of 190f.
    /// </summary>
    public void StartGuard() {
        if (isServer) {
            if (!isGuardEnabled) {
                isGuardEnabled = true;

                var predictionTime = BratavexNetworkManager.CalculateLatency(connectionToClient);
                Debug.Log($"Client Latency Time: {predictionTime}");
                unitAvatar.ActivateGuard(190f, true, predictionTime);
            }
        }
    }

    /// <summary>
    /// Server only. It deactivates the guard only if StartGuard or StartGuardCustomAngle turned it
    /// on.
    /// </summary>
    public void StopGuard() {
        if (isServer) {
            if (isGuardEnabled) {
                isGuardEnabled = false;
                unitAvatar.InactivateGuard();
            }
        }
    }

    public void SetAnimationTrigger(int hash) {
        animator.SetTrigger(hash);
    }

    public void ResetAnimationTrigger(int hash) {
        animator.ResetTrigger(hash);
    }

    public void SetAnimationBool(int hash, bool value) {
        animator.SetBool(hash, value);
    }

    public void SetAnimationInt(int hash, int value) {
        animator.SetInteger(hash, value);
    }

    public void ResetSharedTargetList() {

    }

    public void CustomAnimationRequest(string request) {
        unitAvatar.RequestCustomSpriteAnimation(request);
    }

    public void Jump(float time) {
    }

    /// <summary>
    /// Forwards to the weapon on the server only. SendMessageToWeaponClientside does the same on
    /// clients.
    /// </summary>
    public void SendMessageToWeapon(string message) {
        if (isServer) {
            currentWeapon.ReceiveMessage(message);
        }
    }

    public void SendMessageToWeaponClientside(string message) {
        if (isClient) {
            currentWeapon.ReceiveMessageClientside(message);
        }
    }

    /// <summary>
    /// Asks remote clients to play the clip from its start on all layers. The RPC body skips the
    /// host.
    /// </summary>
    public void SendAnimationPlayInfo(string clipName) {
        if (isServer) {
            RpcPlayAnimation(clipName);
        }
    }

    [ClientRpc]
    private void RpcPlayAnimation(string clipName) {
        if (!isServer) {
            animator.Play(clipName, -1, 0f);
        }
    }

    /// <summary>
    /// Only the owning client changes the rigidbody counter. The flag keeps each start matched by
    /// at most one end.
    /// </summary>
    public void StartExternalForceImmobilize() {
        if (isClient) {
            if (isOwned) {
                if (!isExternalForceImmobilizeAppliedClientside) {
                    isExternalForceImmobilizeAppliedClientside = true;
                    unitAvatar.TopdownRigidbody.externalForceImmobilize++;
                }
            }
        }
    }

    public void EndExternalForceImmobilize() {
        if (isClient) {
            if (isOwned) {
                if (isExternalForceImmobilizeAppliedClientside) {
                    isExternalForceImmobilizeAppliedClientside = false;
                    unitAvatar.TopdownRigidbody.externalForceImmobilize--;
                }
            }
        }
    }

    /// <summary>
    /// Turns off the previous layer's weight and its "&lt;layer&gt;Enabled" bool, for example
    /// "3Enabled", then turns on the new one. Passing 0 only turns the old layer off.
    /// </summary>
    public void SetWeaponAnimationLayer(int animationLayer) {
        // 이전 것 끄기
        if (currentWeaponAnimationLayer != 0) {
            animator.SetLayerWeight(currentWeaponAnimationLayer, 0f);
            animator.SetBool(currentWeaponAnimationLayer.ToString() + "Enabled", false);
        }

        currentWeaponAnimationLayer = animationLayer;

        // 새로운 것 켜기
        if (currentWeaponAnimationLayer != 0) {
            animator.SetLayerWeight(currentWeaponAnimationLayer, 1f);
            animator.SetBool(currentWeaponAnimationLayer.ToString() + "Enabled", true);
        }
    }

    /// <summary>
    /// Sets the animator speed as (AttackSpeed stat × (1 + weapon amplify) + 100) / 100. A stat of
    /// 20 with an amplify of 0.5 gives 1.3. A positive FIXEDATTACKSPEED overrides the result, so
    /// 150 gives 1.5.
    /// </summary>
    private void UpdateAnimatorAttackSpeed() {
        float amplify = 1f;
        if (currentWeapon) {
            amplify += currentWeapon.attackSpeedAmplify;
        }

        float attackSpeed = (unitAvatar.GetCustomStat(ECustomStat.AttackSpeed) * amplify + 100) / 100f;

        // CustomStat FIXEDATTACKSPEED
        var customStatFixedAttackSpeed = unitAvatar.GetCustomStatUnsafe("FIXEDATTACKSPEED") / 100f;
        if (customStatFixedAttackSpeed > 0) {
            attackSpeed = customStatFixedAttackSpeed;
        }

        animator.SetFloat(AnimHashContainer.Instance.AttachSpeedHash, attackSpeed);
    }

    /// <summary>
    /// Adds the AttackSpeed stat only for weapons that link special attacks to it. A special speed
    /// of 10 plus an attack speed of 20 gives 1.3.
    /// </summary>
    private void UpdateAnimatorSpecialAttackSpeed() {
        var specialAttackSpeed = unitAvatar.GetCustomStat(ECustomStat.SpecialAttackSpeed);
        if (currentWeapon && currentWeapon.specialAttackIsRelatedToAttackSpeed) {
            specialAttackSpeed += unitAvatar.GetCustomStat(ECustomStat.AttackSpeed);
        }
        float attackSpeed = (specialAttackSpeed + 100) / 100f;
        animator.SetFloat(AnimHashContainer.Instance.AttachSpeedHash, attackSpeed);
    }

    /// <summary>
    /// Casting is refused during any swing, or when the equipped weapon reports that it cannot
    /// cast.
    /// </summary>
    public bool DoCastValidation() {
        if (currentWeaponSwing != -1) return false;
        if (currentWeapon && !currentWeapon.CanCast) return false;

        return true;
    }
    #endregion

    /// <summary>
    /// The first call sets the window to time × (1 + PARRYBONUSTIMEPERCENT / 100), so 0.2 with 50
    /// gives 0.3. Every call, including repeats, restarts the timer at minus the client latency,
    /// which stretches the current window.
    /// </summary>
    public void StartParryInvincible(float time) {
        if (isServer) {
            if (!isParryInvincibleApplied) {
                parryInvincibleTime = time;

                // Charm_Specialize_Bonus_TimePercent
                int customStat = unitAvatar.GetCustomStatUnsafe("PARRYBONUSTIMEPERCENT");
                parryInvincibleTime += parryInvincibleTime * customStat / 100f;

                isParryInvincibleApplied = true;

                unitAvatar.StartDodgeInvincible(EDodgeInvincibleType.Parry);
            }

            var ping = BratavexNetworkManager.CalculateLatency(unitAvatar.connectionToClient);
            parryInvincibleTimer = -ping;
        }
    }

    /// <summary>
    /// The first call adds FURYINVINCIBLETIME / 10 to the time, so a stat of 2 adds 0.2. Like the
    /// parry window, every call restarts the timer at minus the latency.
    /// </summary>
    public void StartFuryInvincible(float time) {
        if (isServer) {
            if (!isFuryInvincibleApplied) {
                var customStat = unitAvatar.GetCustomStatUnsafe("FURYINVINCIBLETIME") / 10f;
                furyInvincibleTime = time + customStat;
                isFuryInvincibleApplied = true;

                unitAvatar.StartDodgeInvincible(EDodgeInvincibleType.Counter);
            }

            var ping = BratavexNetworkManager.CalculateLatency(unitAvatar.connectionToClient);
            furyInvincibleTimer = -ping;
        }
    }
}
