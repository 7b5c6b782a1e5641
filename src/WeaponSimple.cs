/*
 * Defines a networked weapon component that sits between a weapon controller and the projectile
 * system. When the synced owner arrives, Initialize moves the weapon's visual transforms under the
 * controller, configures both shoulders and the animator, and on the server enables addons.
 * Stopping the client or destroying the object undoes this. Server-side attack methods look up
 * fire data by swing index, scale damage from the owner's stats and hand callbacks to
 * CreateAttack. Those created and hit callbacks fan out to the controller's events and the addons,
 * client methods spawn matching swing effects, and most behaviour hooks are empty virtuals for
 * subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Febucci.UI;
using FMODUnity;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

/// <summary>
/// Implements ITooltip with an empty Name and Context; subclasses override the virtual fire-data
/// getters, swing ids and input hooks to give each weapon its behaviour.
/// </summary>
public class WeaponSimple : NetworkBehaviour, ITooltip
{
    /// <summary>
    /// Guards Initialize so a controller is attached at most once and detached at most once per
    /// attach, since both OnStartClient and the owner hook can call Initialize with the same owner.
    /// </summary>
    private bool isWeaponAttachedClientside;

    [Header("Actions")]
    public MicroActionInformation[] actions = new MicroActionInformation[0];

    [Header("Entity")]
    public EWeaponType weaponType;

    [SyncVar]
    public int entityId = -1;

    [SyncVar] public float attackSpeedAmplify;

    /// <summary>
    /// Assignments through this property go through Mirror's GeneratedSyncVarSetter with dirty bit
    /// 2 and no hook; writing attackSpeedAmplify directly skips that setter.
    /// </summary>
    public float NetworkattackSpeedAmplify
    {
        get => attackSpeedAmplify;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref attackSpeedAmplify, 2uL, null);
    }

    public bool specialAttackIsRelatedToAttackSpeed;
    [Header("Attack Weight")]
    public float attackWeightPerSwing = 0.33f;

    /// <summary>
    /// Virtual so subclasses can derive the per-swing weight; the base simply returns the
    /// serialized field.
    /// </summary>
    public virtual float AttackWeightPerSwing => attackWeightPerSwing;
    [Header("Owner")]
    [SyncVar(hook = nameof(Initialize))] public WeaponControllerSimple owner;

    /// <summary>
    /// The setter marks dirty bit 4 and passes Initialize as the hook for the owner field.
    /// </summary>
    public WeaponControllerSimple Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 4uL, Initialize);
    }

    public int animatorLayer;

    [Header("Addon")]
    public WeaponAddon[] addons = new WeaponAddon[0];

    public int attackMoveSet;
    public bool isRangedWeapon;

    [Header("WeaponComponents")]
    public Transform mainWeapon;
    public Transform subWeapon;
    public SortingGroup mainWeaponRenderer;
    public SortingGroup subWeaponRenderer;
    public NewWeaponBody mainWeaponBody;
    public NewWeaponBody subWeaponBody;

    public WeaponShoulder.EAxisType mainWeaponAxis;

    /// <summary>
    /// Assigns the backing field directly, without the dirty bit or the Initialize hook that
    /// Networkowner passes.
    /// </summary>
    public virtual void SetOwner(WeaponControllerSimple owner)
    {
        this.owner = owner;
    }

    [Header("Swing")]
    public float swingYOffset = 1f;

    /// <summary>
    /// Returns the swing point with the shoulder's height removed; callers carry that height
    /// separately as zValue, and CreateBasicAttackSwingFx adds it back when drawing effects.
    /// </summary>
    public virtual Vector3 FirePosition(int idx)
    {
        return owner.shoulder.swingPoint.position - new Vector3(0, owner.shoulder.Position.y, 0);
    }

    /// <summary>
    /// Dash attacks fire from the same point as basic attacks unless a subclass overrides this.
    /// </summary>
    public virtual Vector3 FirePosition_DashAttack(int idx)
    {
        return FirePosition(idx);
    }

    /// <summary>
    /// Special attacks default to the owner's own position, without the shoulder-height adjustment
    /// that FirePosition applies.
    /// </summary>
    public virtual Vector3 FirePosition_SpecialAttack(int idx)
    {
        return owner.transform.position;
    }

    #region BasicAttack

    [Header("Swing")]
    public NewWeaponFireData[] basicComboAttacks = new NewWeaponFireData[0];
    public NewWeaponFireData[] dashAttacks = new NewWeaponFireData[0];
    public NewWeaponFireData[] specialAttacks = new NewWeaponFireData[0];

    /// <summary>
    /// Swing index treated as the combo finisher in BasicAttackCreated; with the default 2, the
    /// third swing (index 2) receives the LASTBASICATTACKDAMAGE bonus.
    /// </summary>
    public int finalComboIdx = 2;
    public int isDashAttackAvailable = 1;

    /// <summary>
    /// One projectile-created callback per swing id, built in Awake. Slots 0 to 14 hold the
    /// built-in ids, followed by one slot per entry of CustomSwingIds in the same order.
    /// </summary>
    private System.Action<int, ProjectileBase>[] basicAttackCreatedCallbacks;
    /// <summary>
    /// Count of built-in swing ids, so ids 0 to 14 map straight to array slots.
    /// </summary>
    private const int MAX_SWING_ID = 15;

    /// <summary>
    /// The base weapon shares no target list and returns null.
    /// </summary>
    public virtual List<CombatBehaviour> GetBasicAttackSharedTargetList(int idx)
    {
        return null;
    }

    /// <summary>
    /// parameter is unused here; it lets overrides choose fire data from weapon state.
    /// </summary>
    public virtual NewWeaponFireData GetBasicAttack(int idx, string parameter)
    {
        return basicComboAttacks.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Clamp);
    }

    /// <summary>
    /// Default parameter for GetBasicAttack; the base returns an empty string.
    /// </summary>
    public virtual string GetBasicAttackParameter(int idx)
    {
        return "";
    }

    public virtual NewWeaponFireData GetDashAttack(int idx)
    {
        return dashAttacks.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Clamp);
    }
    public virtual NewWeaponFireData GetSpecialAttack(int idx)
    {
        return specialAttacks.SafeRandomAccess(idx, ArrayExtensions.ERandomAccessType.Clamp);
    }

    /// <summary>
    /// Raised on the server by StartBasicAttackAnimation with the swing index.
    /// </summary>
    public event System.Action<int> OnStartAttackServerside;
    /// <summary>
    /// Raised by BasicAttackCreated and OnDashAttackCreated respectively when CreateAttack reports
    /// a new projectile.
    /// </summary>
    public event System.Action<int, ProjectileBase> onBasicAttackCreated;
    public event System.Action<int, ProjectileBase> onDashAttackCreated;
    #endregion

    public Vector3 mainShoulderOffset = new Vector3(0.15625f, 0.4375f);

    #region Sub Weapon
    public Vector3 subShoulderOffset = new Vector3(-0.2f, 0.2f);
    public WeaponShoulder.EAxisType subWeaponAxis = WeaponShoulder.EAxisType.XAxis;
    #endregion

    public string Name => ""; // Weapon은 최상단에 보여줄 이름이 없습니다.

    public string Context => "";

    /// <summary>
    /// Extra swing ids beyond 0 to 14 that need their own created callback. Awake and
    /// GetBasicAttackCreatedCallback both call this, so it must return the same ids in the same
    /// order every time.
    /// </summary>
    protected virtual int[] CustomSwingIds() { return null; }

    #region Attack
    public virtual bool CanCast => true;
    #endregion

    

    #region Unity Events (Awake / OnDestroy)
    protected virtual void Awake()
    {
        // 기존 15개 + 커스텀 스윙 수만큼 배열 생성
        int[] customIds = CustomSwingIds();
        // Example: CustomSwingIds returning {20, 31} gives length 17, with slot 15 for id 20 and
        // slot 16 for id 31.
        basicAttackCreatedCallbacks = new System.Action<int, ProjectileBase>[MAX_SWING_ID + (customIds != null ? customIds.Length : 0)];

        // 기존 15개 콜백 등록
        for (int i = 0; i < MAX_SWING_ID; i++)
        {
            // Copies the loop variable so each lambda keeps its own swing id; capturing i directly
            // would make every callback see the loop's final value. The projectile-supplied first
            // argument is ignored in favour of this id.
            int capturedIdx = i;
            basicAttackCreatedCallbacks[i] = (projIdx, proj) => BasicAttackCreated(capturedIdx, proj);
        }

        // 커스텀 스윙 콜백 등록
        if (customIds != null)
        {
            for (int i = 0; i < customIds.Length; i++)
            {
                // Stores the custom id, not the slot number, so BasicAttackCreated sees 31 rather
                // than 16 in the example above.
                int capturedIdx = customIds[i];
                basicAttackCreatedCallbacks[MAX_SWING_ID + i] = (projIdx, proj) => BasicAttackCreated(capturedIdx, proj);
            }
        }
    }

    /// <summary>
    /// Initialize moves the weapon transforms and stencil renderers under the controller's parents.
    /// They are then no longer children of this object, so they must be destroyed explicitly here.
    /// </summary>
    protected virtual void OnDestroy()
    {
        basicAttackCreatedCallbacks = null;
        if (mainWeapon)
            Destroy(mainWeapon.gameObject);
        if (subWeapon)
            Destroy(subWeapon.gameObject);
        if (mainWeaponBody && mainWeaponBody.weaponStencilRenderer)
            Destroy(mainWeaponBody.weaponStencilRenderer.gameObject);
        if (subWeaponBody && subWeaponBody.weaponStencilRenderer)
            Destroy(subWeaponBody.weaponStencilRenderer.gameObject);
    }

    /// <summary>
    /// Resolves a swing id to its callback. Ids 0 to 14 index the array directly; other ids are
    /// searched for in CustomSwingIds and mapped to slot 15 plus their position. With custom ids
    /// {20, 31}, id 31 matches at position 1 and returns slot 16. An unknown id such as 40 logs an
    /// error and returns null, which is then passed on as CreateAttack's callback.
    /// </summary>
    private System.Action<int, ProjectileBase> GetBasicAttackCreatedCallback(int idx)
    {
        // 기존 15개
        if (idx >= 0 && idx < MAX_SWING_ID)
            return basicAttackCreatedCallbacks[idx];

        // 커스텀 스윙
        int[] customIds = CustomSwingIds();
        if (customIds != null)
        {
            for (int i = 0; i < customIds.Length; i++)
            {
                if (idx == customIds[i])
                    return basicAttackCreatedCallbacks[MAX_SWING_ID + i];
            }
        }

        Debug.LogError($"Invalid swing index: {idx}");
        return null;
    }

    #endregion

    #region Mirror Hooks
    /// <summary>
    /// Attaches to whatever owner is already synced when the client starts. The
    /// isWeaponAttachedClientside flag makes a later hook call with an owner return early, so the
    /// weapon is not attached twice.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        Initialize(null, owner);
    }

    /// <summary>
    /// Tears down in this order: destroy the reparented visuals, disable addons on the server,
    /// detach through Initialize with a null new value, then clear the controller's currentWeapon
    /// only if it still points here.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();
        if (mainWeapon)
            Destroy(mainWeapon.gameObject);
        if (subWeapon)
            Destroy(subWeapon.gameObject);
        if (mainWeaponBody && mainWeaponBody.weaponStencilRenderer)
            Destroy(mainWeaponBody.weaponStencilRenderer.gameObject);
        if (subWeaponBody && subWeaponBody.weaponStencilRenderer)
            Destroy(subWeaponBody.weaponStencilRenderer.gameObject);
        if (isServer)
        {
            // Each addon is disabled in its own try block, so one throwing addon does not stop the
            // rest from being disabled.
            foreach (var x in addons)
            {
                try
                {
                    x.DisableAddon();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
        // Passing owner as the old value lets Initialize reset that controller's weapon animation
        // layer to 0.
        Initialize(owner, null);
        if (owner && owner.currentWeapon == this)
        {
            owner.currentWeapon = null;
        }
    }

    /// <summary>
    /// Writes moveSet to the owner's animator; this needs owner to be set.
    /// </summary>
    public void SetAttackMoveSet(int moveSet)
    {
        owner.animator.SetInteger(AnimHashContainer.Instance.AttackMoveSetHash, moveSet);
    }

    public virtual void ChangeWeaponFormOnServer(string formName)
    {

    }

    public void SetEntity(int entityId)
    {
        this.entityId = entityId;
    }

    /// <summary>
    /// Mirror hook for owner, also called by OnStartClient and OnStopClient. With a controller, it
    /// reparents and resets the main and sub weapons and their stencil renderers. It then applies
    /// shoulder axes and offsets, the swing height and the move set, enables addons on the server,
    /// sets the animation layer and makes this the controller's currentWeapon. With null, it resets
    /// the old controller's layer to 0. Both branches end in OnInitialized unless the attach flag
    /// returns early.
    /// </summary>
    private void Initialize(WeaponControllerSimple oldValue, WeaponControllerSimple newValue)
    {
        if (newValue)
        {
            // Already attached: returning here, before OnInitialized, means a second call with an
            // owner changes nothing.
            if (isWeaponAttachedClientside)
                return;
            isWeaponAttachedClientside = true;
            if (mainWeapon)
            {
                mainWeapon.SetParent(newValue.mainWeaponParent);
                mainWeapon.localEulerAngles = Vector3.zero;
                mainWeapon.localScale = Vector3.one;
                mainWeapon.localPosition = Vector3.zero;
                if (mainWeaponBody && mainWeaponBody.weaponStencilRenderer)
                {
                    mainWeaponBody.weaponStencilRenderer.transform.SetParent(newValue.mainWeaponParent);
                    // The main stencil copies the sprite renderer's local rotation so the two stay
                    // aligned; without a sprite renderer it uses zero rotation.
                    if (mainWeaponBody.weaponSpriteRenderer)
                        mainWeaponBody.weaponStencilRenderer.transform.localEulerAngles = mainWeaponBody.weaponSpriteRenderer.transform.localEulerAngles;
                    else
                        mainWeaponBody.weaponStencilRenderer.transform.localEulerAngles = Vector3.zero;
                    mainWeaponBody.weaponStencilRenderer.transform.localScale = Vector3.one;
                    mainWeaponBody.weaponStencilRenderer.transform.localPosition = Vector3.zero;
                }
            }
            if (subWeapon)
            {
                subWeapon.SetParent(newValue.subWeaponParent);
                subWeapon.localEulerAngles = Vector3.zero;
                subWeapon.localScale = Vector3.one;
                subWeapon.localPosition = Vector3.zero;
                if (subWeaponBody && subWeaponBody.weaponStencilRenderer)
                {
                    subWeaponBody.weaponStencilRenderer.transform.SetParent(newValue.subWeaponParent);
                    subWeaponBody.weaponStencilRenderer.transform.localEulerAngles = Vector3.zero;
                    subWeaponBody.weaponStencilRenderer.transform.localScale = Vector3.one;
                    subWeaponBody.weaponStencilRenderer.transform.localPosition = Vector3.zero;
                }
            }
            newValue.shoulder.axis = mainWeaponAxis;
            newValue.shoulder.SetPosition(mainShoulderOffset);
            // With swingYOffset 1, the swing point sits at local (0, 1, 0) under the shoulder,
            // which is the point FirePosition and the swing effects measure from.
            newValue.shoulder.swingPoint.localPosition = new Vector3(0, swingYOffset, 0);
            newValue.subShoulder.axis = subWeaponAxis;
            newValue.subShoulder.SetPosition(subShoulderOffset);
            owner.animator.SetInteger(AnimHashContainer.Instance.AttackMoveSetHash, attackMoveSet);

            // Addons are enabled only on the server, each in its own try block so one failure does
            // not stop the others.
            if (isServer)
            {
                foreach (var x in addons)
                {
                    try
                    {
                        x.EnableAddon();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
            }
            newValue.SetWeaponAnimationLayer(animatorLayer);
            owner.currentWeapon = this;
        }
        else
        {
            // Detaching when nothing is attached does nothing and skips OnInitialized.
            if (!isWeaponAttachedClientside)
                return;
            isWeaponAttachedClientside = false;
            if (oldValue)
                oldValue.SetWeaponAnimationLayer(0);
        }
        // Subclasses receive the new controller here, or null after a detach.
        OnInitialized(newValue);
        Debug.Log("[WeaponSimple] Initialized: " + newValue);
    }

    protected virtual void OnInitialized(WeaponControllerSimple controller)
    {

    }
    #endregion

    #region Player Controles
    /// <summary>
    /// Input capability flags; by default a weapon takes attack and sub-attack input but no reload
    /// input.
    /// </summary>
    public virtual bool HasAttackInput => true;
    public virtual bool HasSubAttackInput => true;
    public virtual bool HasReloadInput => false;

    /// <summary>
    /// The empty input hooks below are for subclasses; the base weapon does nothing on button
    /// presses.
    /// </summary>
    public virtual void AttackButtonDown(int dashAttack)
    {

    }

    public virtual bool CanSetAttackDirection()
    {
        return true;
    }

    public virtual void AttackButtonUp()
    {

    }

    public virtual void SubAttackButtonDown()
    {

    }

    public virtual bool CanSetSubAttackDirection()
    {
        return true;
    }

    public virtual void SubAttackButtonUp()
    {

    }

    public virtual void ReloadButtonDown()
    {

    }

    public virtual void ReloadButtonUp()
    {

    }
    #endregion

    #region Animation Events

    /// <summary>
    /// Called from animation events to change the main weapon's draw order; does nothing when no
    /// SortingGroup is assigned.
    /// </summary>
    public void SetSortingOrder_MainWeapon(int order)
    {
        if (mainWeaponRenderer)
            mainWeaponRenderer.sortingOrder = order;
    }

    public void SetSortingOrder_SubWeapon(int order)
    {
        if (subWeaponRenderer)
            subWeaponRenderer.sortingOrder = order;
    }

    public virtual void CancelWeaponAction()
    {

    }

    /// <summary>
    /// Mirror's [Server] attribute keeps this from running on a client-only instance; the message
    /// goes to OnServerReceivedMessage for subclasses to handle.
    /// </summary>
    [Server] public void ReceiveMessage(string message)
    {
        OnServerReceivedMessage(message);
    }
    /// <summary>
    /// Client-side counterpart; [Client] keeps it from running on a server-only instance.
    /// </summary>
    [Client] public void ReceiveMessageClientside(string message)
    {
        OnClientsideReceivedMessage(message);
    }

    protected virtual void OnServerReceivedMessage(string message)
    {

    }

    protected virtual void OnClientsideReceivedMessage(string message)
    {

    }

    /// <summary>
    /// Only the server raises OnStartAttackServerside; on clients this base version does nothing.
    /// </summary>
    public virtual void StartBasicAttackAnimation(int idx)
    {
        if (isServer)
            OnStartAttackServerside?.Invoke(idx);
    }

    public virtual void StartDashAttackAnimation(int idx)
    {
    }

    public virtual void StartDashAttackAnimationClient(int idx)
    {
    }

    public virtual void StartSpecialAttackAnimation(int idx)
    {
    }

    public virtual void EndAttackAnimation()
    {
    }
    #endregion Animation Events

    #region Visual Effects & Animations

    /// <summary>
    /// Spawns a swing effect at the shoulder's swing point, using the shoulder's rotation plus
    /// angleOffset. Size is 1 plus the WeaponRange percent, but only for melee: WeaponRange 25
    /// gives 1.25, while non-melee stays at 1. Does nothing without an owner and avatar.
    /// </summary>
    [Client] public void CreateSwingFx(NewWeaponFireData currentFireData, bool isMeleeAttack, Vector3 angleOffset)
    {
        if (owner && owner.unitAvatar)
        {
            float sizeMultiplier = 1f;
            if (isMeleeAttack)
            {
                sizeMultiplier += owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
            }

            // The owner counts as listed if it, or its NetworkLeader, is an object in
            // PlayerSpawner.MultiplayerList. ownerOrLeader becomes 1 if that entry is owned
            // locally, 0 if not, and stays -1 when no entry matches.
            bool isMine = false;
            var ownerOrLeader = -1;
            foreach (var x in PlayerSpawner.MultiplayerList)
            {
                if (!x)
                    continue;
                if (owner.gameObject == x.gameObject || (owner.unitAvatar.NetworkLeader && owner.unitAvatar.NetworkLeader.gameObject == x.gameObject))
                {
                    isMine = true;
                    ownerOrLeader = x.isOwned ? 1 : 0;
                    break;
                }
            }
            bool isMePlayer = false;

            if (isMine)
            {
                isMePlayer = true;
            }
            currentFireData.CreateSwingFx(isMePlayer, owner.transform, owner.shoulder.swingPoint.position, owner.shoulder.transform.eulerAngles + angleOffset, sizeMultiplier, ownerOrLeader, 0f);
        }
    }

    /// <summary>
    /// Unlike CreateSwingFx, the range bonus always applies here, and the effect's data comes from
    /// GetBasicAttack with the given parameter.
    /// </summary>
    [Client] public void CreateBasicAttackSwingFx(int idx, string parameter)
    {
        if (owner && owner.unitAvatar)
        {
            float sizeMultiplier = 1f + owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
            var fireData = GetBasicAttack(idx, parameter);
            bool isMine = false;
            var ownerOrLeader = -1;
            foreach (var x in PlayerSpawner.MultiplayerList)
            {
                if (!x)
                    continue;
                if (owner.gameObject == x.gameObject || (owner.unitAvatar.NetworkLeader && owner.unitAvatar.NetworkLeader.gameObject == x.gameObject))
                {
                    isMine = true;
                    ownerOrLeader = x.isOwned ? 1 : 0;
                    break;
                }
            }
            bool isMePlayer = false;

            if (isMine)
            {
                isMePlayer = true;
            }
            // FirePosition removes the shoulder height, so it is added back here to draw at the
            // swing point's height. For example, a swing point at y 1.4 with a shoulder height of
            // 0.4 gives 1.0 from FirePosition and 1.4 again here.
            var pos = FirePosition(idx) + new Vector3(0, owner.shoulder.Position.y, 0);
            fireData.CreateSwingFx(isMePlayer, owner.transform, pos, owner.shoulder.transform.eulerAngles, sizeMultiplier, ownerOrLeader);
        }
    }

    /// <summary>
    /// Uses the shoulder's current swing point and rotation. Requires owner and its unitAvatar to
    /// be set, since neither overload checks them.
    /// </summary>
    [Client] public void CreateBasicAttackSwingFxFullyManual(NewWeaponFireData data)
    {
        CreateBasicAttackSwingFxFullyManual(data, owner.shoulder.swingPoint.position, owner.shoulder.transform.eulerAngles);
    }

    [Client] public void CreateBasicAttackSwingFxFullyManual(NewWeaponFireData data, Vector3 position, Vector3 eulerAngles)
    {
        float sizeMultiplier = 1f + owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
        var fireData = data;
        bool isMine = false;
        // Matches only the owner itself, not its leader, and takes the flag from owner.isOwned: 1
        // or 0 when listed, -1 otherwise.
        foreach (var x in PlayerSpawner.MultiplayerList)
        {
            if (!x)
                continue;
            if (owner.gameObject == x.gameObject)
            {
                isMine = true;
                break;
            }
        }
        bool isMePlayer = false;

        if (isMine)
        {
            isMePlayer = true;
        }
        fireData.CreateSwingFx(isMePlayer, owner.transform, position, eulerAngles, sizeMultiplier, isMine ? (owner.isOwned ? 1 : 0) : -1);
    }

    /// <summary>
    /// position arrives without shoulder height, in the same form FirePosition returns, and the
    /// height is added before drawing. Matching works as in the fully manual overload.
    /// </summary>
    [Client] public void CreateDashSwingFx(int idx, Vector3 position, Vector3 eulerAngles)
    {
        float sizeMultiplier = 1f + owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
        var fireData = GetDashAttack(idx);
        bool isMine = false;
        foreach (var x in PlayerSpawner.MultiplayerList)
        {
            if (!x)
                continue;
            if (owner.gameObject == x.gameObject)
            {
                isMine = true;
                break;
            }
        }
        bool isMePlayer = false;

        if (isMine)
        {
            isMePlayer = true;
        }
        position += new Vector3(0, owner.shoulder.Position.y, 0);

        fireData.CreateSwingFx(isMePlayer, owner.transform, position, eulerAngles, sizeMultiplier, isMine ? (owner.isOwned ? 1 : 0) : -1);
    }

    /// <summary>
    /// Size adds both the WeaponRange and SpecialAttackRange percents: 20 and 30 give 1 + 0.2 + 0.3
    /// = 1.5. Unlike the dash version, position is used as given.
    /// </summary>
    [Client] public void CreateSpecialSwingFx(int idx, Vector3 position, Vector3 eulerAngles)
    {
        float sizeMultiplier = 1f + owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f +
            owner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackRange) / 100f;
        var fireData = GetSpecialAttack(idx);
        bool isMine = false;
        foreach (var x in PlayerSpawner.MultiplayerList)
        {
            if (!x)
                continue;
            if (owner.gameObject == x.gameObject)
            {
                isMine = true;
                break;
            }
        }
        bool isMePlayer = false;

        if (isMine)
        {
            isMePlayer = true;
        }
        fireData.CreateSwingFx(isMePlayer, owner.transform, position, eulerAngles, sizeMultiplier, isMine ? (owner.isOwned ? 1 : 0) : -1);
    }
    #endregion Visual Effects & Animations
    /// <summary>
    /// Picks the base damage value and its element from the owner's stats. With no formula, it
    /// reads the stat for elementalType, or returns 1 for other elements. A single stat name reads
    /// that stat and sets its element. Otherwise the text before '/' selects HIGHEST, LOWEST,
    /// AVERAGE or AVERAGEALL; any other text returns 1 with element Normal.
    /// </summary>
    private float GetRelatedStatMultiplier(UnitAvatar owner, EDamageElementalType elementalType, string relatedStatFormula, out EDamageElementalType result)
    {
        if (string.IsNullOrEmpty(relatedStatFormula))
        {
            result = elementalType;

            switch (elementalType)
            {
                case EDamageElementalType.Fire:
                    return owner.GetCustomStatUnsafe("FIREDAMAGE");
                case EDamageElementalType.Ice:
                    return owner.GetCustomStatUnsafe("ICEDAMAGE");
                case EDamageElementalType.Lightning:
                    return owner.GetCustomStatUnsafe("LIGHTNINGDAMAGE");
                case EDamageElementalType.Physical:
                    return owner.GetCustomStatUnsafe("PHYSICALDAMAGE");
                default:
                    return 1;
            }
        }

        // PHYSICALDAMAGE falls through to the default case, which gives Physical.
        if (relatedStatFormula == "FIREDAMAGE" || relatedStatFormula == "ICEDAMAGE" || relatedStatFormula == "LIGHTNINGDAMAGE" || relatedStatFormula == "PHYSICALDAMAGE")
        {
            switch (relatedStatFormula)
            {
                case "FIREDAMAGE": 
                    result = EDamageElementalType.Fire;
                    break;
                case "ICEDAMAGE":
                    result = EDamageElementalType.Ice;
                    break;
                case "LIGHTNINGDAMAGE":
                    result = EDamageElementalType.Lightning;
                    break;
                default:
                    result = EDamageElementalType.Physical;
                    break;
            }

            return owner.GetCustomStatUnsafe(relatedStatFormula);
        }

        var formula = relatedStatFormula.Split('/');

        // Ties resolve in the order fire, ice, lightning, physical: fire 150, ice 150, lightning
        // 90 and physical 60 return 150 as Fire.
        if (formula[0] == "HIGHEST")
        {
            var firedmg = owner.GetCustomStatUnsafe("FIREDAMAGE");
            var icedmg = owner.GetCustomStatUnsafe("ICEDAMAGE");
            var lightningdmg = owner.GetCustomStatUnsafe("LIGHTNINGDAMAGE");
            var physicalDmg = owner.GetCustomStatUnsafe("PHYSICALDAMAGE");
            var result_ = Mathf.Max(firedmg, icedmg, lightningdmg, physicalDmg);

            if (result_ == firedmg)
            {
                result = EDamageElementalType.Fire;
            }
            else if (result_ == icedmg)
            {
                result = EDamageElementalType.Ice;
            }
            else if (result_ == lightningdmg)
            {
                result = EDamageElementalType.Lightning;
            }
            else
            {
                result = EDamageElementalType.Physical;
            }

            return result_;
        }
        else if (formula[0] == "LOWEST")
        {
            // Uses the same tie order as HIGHEST: fire 80, ice 50, lightning 50 and physical 90
            // return 50 as Ice.
            var firedmg = owner.GetCustomStatUnsafe("FIREDAMAGE");
            var icedmg = owner.GetCustomStatUnsafe("ICEDAMAGE");
            var lightningdmg = owner.GetCustomStatUnsafe("LIGHTNINGDAMAGE");
            var physicalDmg = owner.GetCustomStatUnsafe("PHYSICALDAMAGE");
            var result_ = Mathf.Min(firedmg, icedmg, lightningdmg, physicalDmg);

            if (result_ == firedmg)
            {
                result = EDamageElementalType.Fire;
            }
            else if (result_ == icedmg)
            {
                result = EDamageElementalType.Ice;
            }
            else if (result_ == lightningdmg)
            {
                result = EDamageElementalType.Lightning;
            }
            else
            {
                result = EDamageElementalType.Physical;
            }

            return result_;
        }
        else if (formula[0] == "AVERAGE")
        {
            // The list after '/' is comma-separated, and names outside the four stats are skipped.
            // For example, "AVERAGE/FIREDAMAGE,ICEDAMAGE" with fire 120 and ice 80 returns 100 and
            // keeps elementalType as the element.
            var divTargets = formula[1].Split(',');
            var statValues = new List<float>();

            foreach (var target in divTargets)
            {
                if (target == "FIREDAMAGE" || target == "ICEDAMAGE" || target == "LIGHTNINGDAMAGE" || target == "PHYSICALDAMAGE")
                {
                    statValues.Add(owner.GetCustomStatUnsafe(target));
                }
            }

            result = elementalType;
            return statValues.Average();
        }
        else if (formula[0] == "AVERAGEALL")
        {
            // Divides the sum of all four stats by 4 and keeps elementalType; anything after '/'
            // is ignored.
            var firedmg = owner.GetCustomStatUnsafe("FIREDAMAGE");
            var icedmg = owner.GetCustomStatUnsafe("ICEDAMAGE");
            var lightningdmg = owner.GetCustomStatUnsafe("LIGHTNINGDAMAGE");
            var physicalDmg = owner.GetCustomStatUnsafe("PHYSICALDAMAGE");

            var result_ = (firedmg + icedmg + lightningdmg + physicalDmg) / 4;
            result = elementalType;
            return result_;
        }

        result = EDamageElementalType.Normal;
        return 1;
    }

    /// <summary>
    /// Basic Attack의 추가 공격력(%)을 반환합니다.<br/>
    /// override로 기타 무기에서도 사용할 수 있습니다.
    /// </summary>
    public virtual int GetAdditionalBasicAttackDamagePercent(int idx)
    {
        return 0;
    }

    /// <summary>
    /// Basic Attack 투사체를 생성합니다.
    /// </summary>
    [Server] public void CreateBasicAttackProjectile(int idx, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget, float attackDashScale, int mpConsumed, string parameter)
    {
        // position has the shoulder height removed and zValue carries it; this is the split
        // CreateAttack receives.
        Vector3 position = FirePosition(idx);
        float zValue = owner.shoulder.Position.y;
        NewWeaponFireData fireData = GetBasicAttack(idx, parameter);
        if (fireData)
        {
            // Each bonus below compounds on the running total. Example: base 100 with
            // WeaponDamageBonus 20 gives 120, BasicAttackDamageBonus 10 gives 132,
            // FinalWeaponDamage 0 keeps 132, and an extra percent of 25 gives 165.
            var damage = GetRelatedStatMultiplier(owner.unitAvatar, fireData.damageElementalType, fireData.relatedStatFormula, out var realElementalType);
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.BasicAttackDamageBonus) / 100f;
            // MPSKILLDAMAGE applies only when the attack spent MP.
            if (mpConsumed > 0)
                damage += damage * (owner.unitAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
            damage += damage * (owner.unitAvatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);
            damage += damage * GetAdditionalBasicAttackDamagePercent(idx) / 100f;
            // The camera shakes only when attackDashScale is positive.
            if (attackDashScale > 0)
                GameCamera.Instance.targetTracker.CreateCameraShaking(owner.transform.position, EShakeCameraType.Continous, fireData.cameraShakeVelocityOnFire);
            float additionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;

            // The swing id selects the created callback, so BasicAttackCreated later learns which
            // swing made the projectile; OnAttack_Basic handles the hits.
            fireData.CreateAttack(EDamageFromType.DirectAttack, damage,
                "Weapon_BasicAttack", true, owner.unitAvatar, position, position + (Vector3)aimedDelta, zValue,
                GetBasicAttackCreatedCallback(idx), sharedTarget, attackDashScale, OnAttack_Basic, false,
                additionalSizePercent, fireData.damageMultiplier, mpConsumed, realElementalType);
        }
        // This hook runs even when there is no fire data for idx.
        OnCreateBasicAttackServerside(idx, position, aimedDelta);
    }

    /// <summary>
    /// Works like CreateBasicAttackProjectile, but the caller supplies the fire data and a position
    /// that still includes shoulder height. The height is removed into fDelta, and damageMultiplier
    /// scales the final damage passed to CreateAttack. OnCreateBasicAttackServerside receives the
    /// unadjusted position.
    /// </summary>
    [Server] public void CreateBasicAttackProjectileFullyManual(NewWeaponFireData data, int idx, Vector3 position, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget = null, float attackDashScale = 1f, int mpConsumed = 0, float damageMultiplier = 1f)
    {
        float zValue = owner.shoulder.Position.y;
        NewWeaponFireData fireData = data;
        if (fireData)
        {
            var damage = GetRelatedStatMultiplier(owner.unitAvatar, fireData.damageElementalType, fireData.relatedStatFormula, out var realElementalType);
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.BasicAttackDamageBonus) / 100f;
            if (mpConsumed > 0)
                damage += damage * (owner.unitAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
            damage += damage * (owner.unitAvatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);
            damage += damage * GetAdditionalBasicAttackDamagePercent(idx) / 100f;
            if (attackDashScale > 0)
                GameCamera.Instance.targetTracker.CreateCameraShaking(owner.transform.position, EShakeCameraType.Continous, fireData.cameraShakeVelocityOnFire);
            var fDelta = position - new Vector3(0, zValue, 0);
            float additionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;

            fireData.CreateAttack(EDamageFromType.DirectAttack, damage * damageMultiplier,
                "Weapon_BasicAttack", true, owner.unitAvatar, fDelta, fDelta + (Vector3)aimedDelta, zValue,
                GetBasicAttackCreatedCallback(idx), sharedTarget, attackDashScale, OnAttack_Basic, false,
                additionalSizePercent, fireData.damageMultiplier, mpConsumed, realElementalType);
        }
        OnCreateBasicAttackServerside(idx, position, aimedDelta);
    }

    /// <summary>
    /// Runs when a basic projectile is created: raises onBasicAttackCreated, then marks finishers
    /// and notifies the controller and the addons.
    /// </summary>
    protected virtual void BasicAttackCreated(int idx, ProjectileBase projectile)
    {
        onBasicAttackCreated?.Invoke(idx, projectile);

        if (owner)
        {
            // Finisher bonus: LASTBASICATTACKDAMAGE 50 multiplies defaultDamageRatio by 1.5.
            // owner.OnSwingCreated gets true for finishers and false otherwise.
            if (idx == finalComboIdx || projectile.forceFinalCombo)
            {
                float f = owner.unitAvatar.GetCustomStatUnsafe("LASTBASICATTACKDAMAGE");
                projectile.defaultDamageRatio *= (1 + f / 100f);
                owner.OnSwingCreated?.Invoke(true, projectile);
            }
            else
            {
                owner.OnSwingCreated?.Invoke(false, projectile);
            }
        }
        // One try block covers the whole loop, so an exception from one addon ends the loop for
        // the remaining addons and is logged.
        try
        {
            foreach (var x in addons)
            {
                if (x)
                    x.OnCreatedBasicAttackProjectile(projectile);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    protected virtual void OnCreateBasicAttackServerside(int idx, Vector3 position, Vector3 aimedDelta)
    {

    }


    /// <summary>
    /// Dash damage uses DashAttackDamageBonus in place of the basic bonus, and damageMultiplier
    /// scales the total at the call. Example: base 100 with WeaponDamageBonus 20 and
    /// DashAttackDamageBonus 50 gives 180, and damageMultiplier 0.5 makes it 90. firePosition is
    /// used as given.
    /// </summary>
    [Server] public void CreateDashAttackProjectile(int idx, Vector3 firePosition, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget, float attackDashScale, float damageMultiplier, int mpConsumed)
    {
        float zValue = owner.shoulder.Position.y;
        NewWeaponFireData fireData = GetDashAttack(idx);
        if (fireData)
        {
            var damage = GetRelatedStatMultiplier(owner.unitAvatar, fireData.damageElementalType, fireData.relatedStatFormula, out var realElementalType);
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.DashAttackDamageBonus) / 100f;

            if (mpConsumed > 0)
                damage += damage * (owner.unitAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
            damage += damage * (owner.unitAvatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);
            if (attackDashScale > 0)
                GameCamera.Instance.targetTracker.CreateCameraShaking(owner.transform.position, EShakeCameraType.Continous, fireData.cameraShakeVelocityOnFire);

            float additionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
            fireData.CreateAttack(EDamageFromType.DirectAttack, damage * damageMultiplier, 
                "Weapon_DashAttack", true, owner.unitAvatar, firePosition, firePosition + (Vector3)aimedDelta, zValue, 
                OnDashAttackCreated, sharedTarget, attackDashScale, OnAttack_Dash, false, 
                additionalSizePercent, fireData.damageMultiplier, mpConsumed, realElementalType);
        }
        OnCreateDashAttackServerside(idx, firePosition, aimedDelta);
    }

    /// <summary>
    /// Has no finisher check. It forwards the projectile to onDashAttackCreated, the controller's
    /// OnSwingCreated_Dash and each non-null addon, all inside one try block.
    /// </summary>
    protected virtual void OnDashAttackCreated(int idx, ProjectileBase projectile)
    {
        onDashAttackCreated?.Invoke(idx, projectile);
        if (owner)
        {
            owner.OnSwingCreated_Dash?.Invoke(projectile);
        }
        try
        {
            foreach (var x in addons)
            {
                if (x)
                    x.OnCreatedDashAttackProjectile(projectile);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    protected virtual void OnCreateDashAttackServerside(int idx, Vector3 position, Vector3 aimedDelta)
    {

    }

    /// <summary>
    /// SpecialAttack의 추가 공격력(%)을 반환합니다.<br/>
    /// override로 기타 무기에서도 사용할 수 있습니다.
    /// </summary>
    public virtual int GetAdditionalSpecialAttackDamagePercent(int idx)
    {
        return 0;
    }

    /// <summary>
    /// Adds bonusDamage as a flat amount before any percent, so every bonus after it scales it too.
    /// Example: base 100 plus bonusDamage 20 is 120, WeaponDamageBonus 50 gives 180,
    /// SpecialAttackDamageBonus 0 keeps 180, and bonusDamagePercent 10 gives 198. The size bonus
    /// adds the WeaponRange and SpecialAttackRange percents.
    /// </summary>
    [Server] public void CreateSpecialAttackProjectile(int idx, Vector3 position, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget, float attackDashScale, int bonusDamage, int bonusDamagePercent, int mpConsumed)
        {
        var firePosition = position;
        float zValue = owner.shoulder.Position.y;
        NewWeaponFireData fireData = GetSpecialAttack(idx);
        if (fireData)
        {
            var damage = GetRelatedStatMultiplier(owner.unitAvatar, fireData.damageElementalType, fireData.relatedStatFormula, out var realElementalType);
            damage += bonusDamage;
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
            damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackDamageBonus) / 100f;
            damage += damage * GetAdditionalSpecialAttackDamagePercent(idx) / 100f;
            damage += damage * bonusDamagePercent / 100f;
            if (mpConsumed > 0)
                damage += damage * (owner.unitAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
            damage += damage * (owner.unitAvatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);

            if (attackDashScale > 0)
                GameCamera.Instance.targetTracker.CreateCameraShaking(owner.transform.position, EShakeCameraType.Continous, fireData.cameraShakeVelocityOnFire);
            float weaponAdditionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
            float attackAdditionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackRange) / 100f;
            fireData.CreateAttack(EDamageFromType.DirectAttack, damage, 
                "Weapon_SpecialAttack", true, owner.unitAvatar, firePosition, firePosition + (Vector3)aimedDelta, zValue, 
                OnSpecialAttackCreated, sharedTarget, attackDashScale, OnAttack_Special, false, 
                weaponAdditionalSizePercent + attackAdditionalSizePercent, fireData.damageMultiplier, mpConsumed, realElementalType);
        }
    }

    /// <summary>
    /// Checks isServer in the body, so calling it on a client does nothing. Uses the caller's fire
    /// data with flat bonusDamage, then the weapon, special, bonus percent, MP and final bonuses in
    /// that order.
    /// </summary>
    public void CreateSpecialAttackProjectileFullyManual(NewWeaponFireData data, Vector3 position, Vector3 aimedDelta, List<CombatBehaviour> sharedTarget = null, float attackDashScale = 1f, int bonusDamage = 0, int bonusDamagePercent = 0, int mpConsumed = 0)
    {
        if (isServer)
        {
            var firePosition = position;
            float zValue = owner.shoulder.Position.y;
            NewWeaponFireData fireData = data;
            if (fireData)
            {
                var damage = GetRelatedStatMultiplier(owner.unitAvatar, fireData.damageElementalType, fireData.relatedStatFormula, out var realElementalType);
                damage += bonusDamage;
                damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
                damage += damage * owner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackDamageBonus) / 100f;
                damage += damage * bonusDamagePercent / 100f;
                if (mpConsumed > 0)
                    damage += damage * (owner.unitAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
                damage += damage * (owner.unitAvatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);

                if (attackDashScale > 0)
                    GameCamera.Instance.targetTracker.CreateCameraShaking(owner.transform.position, EShakeCameraType.Continous, fireData.cameraShakeVelocityOnFire);
                float weaponAdditionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;
                float attackAdditionalSizePercent = owner.unitAvatar.GetCustomStat(ECustomStat.SpecialAttackRange) / 100f;
                fireData.CreateAttack(EDamageFromType.DirectAttack, damage,
                    "Weapon_SpecialAttack", true, owner.unitAvatar, firePosition, firePosition + (Vector3)aimedDelta, zValue,
                    OnSpecialAttackCreated, sharedTarget, attackDashScale, OnAttack_Special, false,
                    weaponAdditionalSizePercent + attackAdditionalSizePercent, fireData.damageMultiplier, mpConsumed, realElementalType);
            }
        }
    }

    /// <summary>
    /// Notifies the controller's OnSwingCreated_Special when an owner exists.
    /// </summary>
    protected virtual void OnSpecialAttackCreated(int idx, ProjectileBase projectile)
    {
        if (owner)
        {
            owner.OnSwingCreated_Special?.Invoke(projectile);
        }
    }
    /// <summary>
    /// Hit callback for basic projectiles: raises the controller's OnBasicAttack, then calls
    /// OnBasicAttacked on each non-null addon. An exception stops the remaining addons and is
    /// logged.
    /// </summary>
    protected virtual void OnAttack_Basic(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (owner)
        {
            owner.OnBasicAttack?.Invoke(victim, damage, projectile);
        }
        try
        {
            foreach (var x in addons)
            {
                if (x)
                    x.OnBasicAttacked(victim, damage, projectile);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// Same pattern as OnAttack_Basic, but routed to OnDashAttack and the addons' OnDashAttacked.
    /// </summary>
    protected virtual void OnAttack_Dash(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (owner)
        {
            owner.OnDashAttack?.Invoke(victim, damage, projectile);
        }
        try
        {
            foreach (var x in addons)
            {
                if (x)
                    x.OnDashAttacked(victim, damage, projectile);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// Same pattern as OnAttack_Basic, but routed to OnSpecialAttack and the addons'
    /// OnSpecialAttacked.
    /// </summary>
    protected virtual void OnAttack_Special(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (owner)
        {
            owner.OnSpecialAttack?.Invoke(victim, damage, projectile);
        }
        try
        {
            foreach (var x in addons)
            {
                if (x)
                    x.OnSpecialAttacked(victim, damage, projectile);
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// The base class returns 0 for every state.
    /// </summary>
    public virtual int GetWeaponParameter(string state)
    {
        return 0;
    }

    /// <summary>
    /// Server-side action swap hooks; both are empty in the base class.
    /// </summary>
    public virtual void ChangeWeaponActionFromServer(string actionName, WeaponAddon addon, string newActionParameter)
    {

    }

    public virtual void ResetWeaponActionFromServer(string actionName)
    {

    }
}
