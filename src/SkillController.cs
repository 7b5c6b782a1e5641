/*
 * Runs an avatar's magic casting over Mirror networking and keeps a client-side quick-slot bar in
 * step with the magic charms in its grid inventory. CastStart and CastStop run directly on the
 * server or go through commands from the client. Once LocalCastStart accepts a cast, it hands the
 * avatar's ICastAnimation a set of callbacks, and those callbacks carry the cast from start,
 * through charging and firing, to its end. Server-side fields hold the cast's state: the current
 * magic, the target point, the charging tier and the movement block. Client RPCs spawn and remove
 * the casting circle and charging effects, and report results to listeners.
 */
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

public class SkillController : NetworkBehaviour, IAvatarStuckModule,
    ISkillCreatedCallback
{
    public ICastAnimation castBehaviour;

    /// <summary>
    /// Client-side bar of eight slots, filled by RefreshQuickSlot and SetQuickSlot; nothing here
    /// syncs it, and each charm sits in at most one slot.
    /// </summary>
    [Header("마법 퀵슬롯")] public Charm_Magic[] magicCharmsOnEachClient = new Charm_Magic[8];
    bool quickSlotUpdateRequest = false;

    [Header("마법 차징")] Timer chargingTimer = new Timer();
    public int ChargingTier { get; private set; }
    SpriteFx currentChargingFx;

    [SyncVar]
    public float chargingRatioForUI;

    /// <summary>
    /// Assign through this property rather than the field so the change is marked dirty and synced
    /// to clients.
    /// </summary>
    public float NetworkchargingRatioForUI
    {
        get => chargingRatioForUI;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref chargingRatioForUI, 1uL, null);
    }

    public float castHeight = 0.2f;

    [Header("마법 사용")] public Transform castPoint;

    public GameObject castFailedFx;

    public StudioEventEmitter useSkillEvent;


    Charm_Magic currentUsingMagicServerside;
    Charm_Magic lastUsedMagicServerside;

    public Vector2 castTargetPosServerside;

    SyncAutoAim syncAutoAim;

    bool isCasting;

    bool isChannelingButtonDown;

    /// <summary>
    /// Counter-based gate: canCast starts at 0, each "false" assignment decrements it and each
    /// "true" increments it, and casting is allowed while it is at least 0. Example: two blockers
    /// set false (−2), one releases (−1), casting is still refused until the other releases.
    /// </summary>
    public bool CanCast { get { return canCast >= 0; } set { if (value) canCast++; else canCast--; } }


    public float CastingSpeed => 1;
    public bool IsInGlobalCooldown { get; private set; }
    public float GlobalCooldownRatio => 1 - globalCooldownTimer.Ratio;
    [Header("쿨다운")] Timer globalCooldownTimer = new Timer(0.251f);
    int canCast = 0;

    public UnitAvatar UnitAvatar { get; private set; }
    public GridInventory GridInventory { get; private set; }

    SpriteFxAnimation_MagicCircle currentCastingCircle;

    [Header("마법 책")] public bool createMagicBook = true;
    MagicBook magicBook;



    public event Action<bool> OnUpdatedQuickSlot;

    public event Action OnCastMotionSkippedServerside;
    public event Action<ECanUseSkillResult> OnUsedMagicClientside;

    public event Action OnBeginCastMagicServerside;
    public event Action OnEndCastMagicServerside;

    public event Action<ActiveSkill> OnCreateMagicServerside;

    /// <summary>
    /// Orbit angle of the magic book in degrees, advanced in Update.
    /// </summary>
    float angle;

    /// <summary>
    /// Records that this controller added one to the avatar's move block, so the block is added
    /// once per cast and removed once.
    /// </summary>
    bool moveBlockedFromServer;

    /// <summary>
    /// Each subscriber returns extra casts; GetMultipleCastCount sums them on top of one.
    /// </summary>
    public event Func<int> OnGetMultipleCastCount;

    #region Initializing

    protected virtual void Awake()
    {
        UnitAvatar = GetComponent<UnitAvatar>();
        UnitAvatar.OnDie += HandleDied;

        GridInventory = GetComponent<GridInventory>();

        if (GridInventory)
        {
            GridInventory.charms.OnChange += HandleCharmsChanged;
        }

        syncAutoAim = GetComponent<SyncAutoAim>();

        // The cast animation runs on the avatar's own ICastAnimation (the player's WeaponControllerSimple).
        castBehaviour = GetComponent<ICastAnimation>();
    }

    protected virtual void OnDestroy()
    {
        UnitAvatar.OnDie -= HandleDied;

        UnitAvatar = null;

        if (GridInventory)
        {
            GridInventory.charms.OnChange -= HandleCharmsChanged;
        }

        GridInventory = null;
    }

    protected virtual void Update()
    {
        if (quickSlotUpdateRequest)
        {
            RefreshQuickSlot();

            quickSlotUpdateRequest = false;
        }

        if (magicBook)
        {
            // Turns at 90 degrees per second on an ellipse of 0.875 by 0.5 around the avatar;
            // after one second the book sits at +0.875 x, +0 y.
            angle += Time.deltaTime * 90;

            magicBook.transform.position = transform.position + new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * 0.875f, Mathf.Cos(angle * Mathf.Deg2Rad) * 0.5f, 0);
        }

        if (IsInGlobalCooldown && globalCooldownTimer.Update(Time.deltaTime))
        {
            IsInGlobalCooldown = false;
        }

        // A charged magic gains a tier each time the charging timer runs out while its button is held, up to one
        // tier for each of its charging FX.
        if (isServer && isCasting && isChannelingButtonDown && currentUsingMagicServerside &&
            currentUsingMagicServerside.ContainedMagic.castingType == ECastingType.Charge)
        {
            // The number of charging FX sets the tier cap, so a magic with three entries can reach
            // tier 3.
            int maxTier = currentUsingMagicServerside.ContainedMagic.chagingFxByTier.Length;
            if (ChargingTier < maxTier && chargingTimer.Update(Time.deltaTime * CastingSpeed))
            {
                ChargingTier++;
            }
            // At the cap the UI shows a full bar rather than the timer's ratio.
            NetworkchargingRatioForUI = ChargingTier >= maxTier ? 1f : chargingTimer.Ratio;
        }
    }

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();

        // Replays every charm already in the inventory as an add, so the quick slots are built
        // once this client gains authority.
        foreach (var item in GridInventory.charms)
        {
            HandleCharmsChanged(SyncIDictionary<ItemPosition, Charm_Basic>.Operation.OP_ADD, item.Key, item.Value);
        }
    }

    void HandleCharmsChanged(SyncIDictionary<ItemPosition, Charm_Basic>.Operation op, ItemPosition key, Charm_Basic item)
    {
        // Only flags a refresh; Update then rebuilds the slots once per frame, however many
        // changes arrived.
        quickSlotUpdateRequest = true;
    }






    #endregion

    #region Quick Slots

    /// <summary>
    /// Three passes: clear slots whose charm is gone, fill empty slots with auto-binding charms not
    /// yet slotted, then check whether every slot is empty. Example: slots [A, empty, …] with
    /// inventory A and auto-binding B gives [A, B, …], and listeners get false.
    /// </summary>
    void RefreshQuickSlot()
    {
        bool isAllNull = true;
        bool anythingUpdated = false;

        List<Charm_Magic> ownMagicCharms = new List<Charm_Magic>();

        foreach (var charm in GridInventory.charms.Values)
        {
            if (charm is Charm_Magic cm)
            {
                ownMagicCharms.Add(cm);
            }
        }

        for (int i = 0; i < magicCharmsOnEachClient.Length; i++)
        {
            if (ownMagicCharms.Contains(magicCharmsOnEachClient[i]) == false ||
                magicCharmsOnEachClient[i] == false)
            {
                anythingUpdated = true;

                magicCharmsOnEachClient[i] = null;
            }

        }

        foreach (var item in ownMagicCharms)
        {
            for (int i = 0; i < magicCharmsOnEachClient.Length; i++)
            {
                if (magicCharmsOnEachClient[i]) continue;
                // The Contains check stops one charm from filling every empty slot after its first
                // placement.
                if (magicCharmsOnEachClient.Contains(item)) continue;
                if (item.autoBindQuickSlotClientside == false) continue;


                anythingUpdated = true;
                magicCharmsOnEachClient[i] = item;
            }

        }

        for (int i = 0; i < magicCharmsOnEachClient.Length; i++)
        {
            if (magicCharmsOnEachClient[i])
            {
                isAllNull = false;

                break;
            }
        }

        if (anythingUpdated)
        {
            // Fires only when a slot changed, passing whether the bar is now empty.
            OnUpdatedQuickSlot?.Invoke(isAllNull);
        }
    }

    [Client]
    public void SetQuickSlot(int idx, Charm_Magic mc)
    {
        if (idx < 0 || idx >= magicCharmsOnEachClient.Length) return;

        // Picking the charm already in the slot clears it and turns off auto-binding, so
        // RefreshQuickSlot will not put it back.
        if (magicCharmsOnEachClient[idx] == mc)
        {
            magicCharmsOnEachClient[idx].autoBindQuickSlotClientside = false;
            magicCharmsOnEachClient[idx] = null;
        }
        else
        {
            magicCharmsOnEachClient[idx] = mc;

            // Removes the charm from any other slot so it appears once.
            for (int i = 0; i < magicCharmsOnEachClient.Length; i++)
            {
                if (i == idx) continue;
                if (magicCharmsOnEachClient[i] == mc)
                {
                    magicCharmsOnEachClient[i] = null;
                }
            }

        }

        OnUpdatedQuickSlot?.Invoke(false);
    }

    #endregion


    /// <summary>
    /// Entry point on both sides: the server starts the cast directly, and a client sends the
    /// request as a command.
    /// </summary>
    public void CastStart(Charm_Magic charm, Vector2 attackPoint, UnitAvatar autoAimedTarget)
    {
        if (charm == null) return;

        if (isServer)
        {
            LocalCastStart(charm, attackPoint, autoAimedTarget);
        }
        else
        {
            CmdCastStart(charm, attackPoint, autoAimedTarget);
        }
    }
    [Command]
    void CmdCastStart(Charm_Magic charm, Vector2 attackPoint, UnitAvatar autoAimedTarget)
    {
        if (charm == false) return;
        // Rejects charms the sender's inventory does not hold.
        if (GridInventory == false || GridInventory.charms.Values.Contains(charm) == false) return;

        LocalCastStart(charm, attackPoint, autoAimedTarget);
    }

    [Server]
    void LocalCastStart(Charm_Magic charm, Vector2 attackPoint, UnitAvatar autoAimedTarget)
    {
        if (charm == false) return;
        if (currentUsingMagicServerside) return;

        // Set before any checks so that a later CastStop is registered even when this cast is
        // refused.
        isChannelingButtonDown = true;

        // Only this refusal and a failed charm.CanCast are reported to clients; the other early
        // returns below are silent.
        if (CanCast == false)
        {
            RpcUseMagic(ECanUseSkillResult.Failed_Common);
            return;
        }

        if (isCasting || IsInGlobalCooldown) return;

        if (castBehaviour == null || castBehaviour.DoCastValidation() == false) return;

        if (UnitAvatar.CanMove == false) return;

        ECanUseSkillResult canUseResult = charm.CanCast(UnitAvatar, true, true);

        if (canUseResult != ECanUseSkillResult.Succeeded)
        {
            RpcUseMagic(canUseResult);

            return;
        }


        // An auto-aimed target overrides the requested point with the target's center, or with its
        // transform position when it has no TopdownActor.
        if (autoAimedTarget)
        {
            if (autoAimedTarget.TopdownActor)
            {
                attackPoint = autoAimedTarget.TopdownActor.Position_Center_JustSize;
            }
            else
            {
                attackPoint = autoAimedTarget.transform.position;
            }
        }

        castTargetPosServerside = attackPoint;

        currentUsingMagicServerside = charm;

        if (syncAutoAim)
        {
            syncAutoAim.Networksync = attackPoint;
        }

        if (currentUsingMagicServerside)
        {
            // From here the cast animation drives the cast, calling back into this controller to
            // begin, to ask about channeling, to fire and to end.
            castBehaviour.CastButtonDownServerside(this, currentUsingMagicServerside, attackPoint, OnBeginCastAnimation, GetChannelingMagic, OnStartFireMagic, GetUsingMagic, OnStopFireMagic, OnEndCastAnimation);
        }
    }




    public void CastStop()
    {
        if (isServer)
        {
            LocalCastStop();
        }
        else
        {
            CmdCastStop();
        }
    }

    [Command]
    void CmdCastStop()
    {
        LocalCastStop();
    }

    [Server]
    void LocalCastStop()
    {
        // Only clears the held flag; GetChannelingMagic and the charging in Update read it to end
        // channeling or stop charging.
        isChannelingButtonDown = false;
    }

    public virtual void CancelAction()
    {
        // Ends through the normal end path, so the movement block and end event are released
        // before the cancel state is cleared.
        OnEndCastAnimation();

        isCasting = false;

        currentUsingMagicServerside = null;
        isChannelingButtonDown = false;

        if (magicBook)
        {
            magicBook.castingState = 0;
        }

        // Cancel 애니메이션
        RpcCancelAction();
    }

    [ClientRpc]
    void RpcCancelAction()
    {
        // Despawns the effects at once, unlike RpcDestroyChargeFx, which lets the circle finish on
        // its own.
        if (currentChargingFx)
        {
            currentChargingFx.Despawn();
            currentChargingFx = null;
        }

        if (currentCastingCircle)
        {
            currentCastingCircle.FX.Despawn();
            currentCastingCircle = null;
        }
    }


    void OnBeginCastAnimation()
    {
        // The global cooldown starts when the animation begins; Update clears it when its timer
        // expires.
        IsInGlobalCooldown = true;

        isCasting = true;
        // Each cast charges from the first tier.
        ChargingTier = 0;
        chargingTimer.SetTimer(0f);

        if (currentUsingMagicServerside)
        {
            var containedMagic = currentUsingMagicServerside.ContainedMagic;

            // Index 0 is read for every casting type, so each magic needs at least one charging FX
            // entry.
            RpcCreateCastFx(containedMagic.castingType, containedMagic.GetMajorClass(), containedMagic.castingCircleOverride, containedMagic.chagingFxByTier[0].name);

            if (moveBlockedFromServer == false)
            {
                UnitAvatar.NetworkblockMoveByInput += 1;
                moveBlockedFromServer = true;
            }

        }

        if (magicBook)
        {
            magicBook.castingState = 1;
        }

        OnBeginCastMagicServerside?.Invoke();
    }

    [ClientRpc]
    void RpcCreateCastFx(ECastingType castingType, EMagicClass magicClass, string castingCircleFxOverride, string chargingFx)
    {
        // Runs on every client; the circle is offset slightly in y, parented to the cast point and
        // raised to castHeight.
        SpriteFx castCircleFx;

        if (string.IsNullOrEmpty(castingCircleFxOverride) == false)
        {
            castCircleFx = SpriteFx.Pool.Spawn(castingCircleFxOverride, castPoint.position + new Vector3(0, 0.001f));
        }
        else
        {
            castCircleFx = SpriteFx.Pool.Spawn(ActiveSkillDatabase.FindCastingCircleByClass(magicClass), castPoint.position + new Vector3(0, 0.001f));
        }

        castCircleFx.SetParent(castPoint);

        castCircleFx.SetBodyYPos(castHeight);

        if (castCircleFx.overrideAnimationTransition)
        {
            currentCastingCircle = castCircleFx.overrideAnimationTransition as SpriteFxAnimation_MagicCircle;
        }

        // Finds whether this avatar belongs to the multiplayer list; if so, the circle's
        // transparency mode gets 1 for the owner's avatar and 0 for others.
        bool m = false;

        foreach (var item in PlayerSpawner.MultiplayerList)
        {
            if (item && UnitAvatar.gameObject == item.gameObject)
            {
                m = true;
                break;
            }
        }

        if (m)
        {
            int o = -1;
            if (UnitAvatar.isOwned) o = 1;
            else o = 0;

            castCircleFx.SetTransparentOnMultiplayer(true, o);
        }


        // Any charging effect left from an earlier cast is despawned before a new one is made.
        if (currentChargingFx)
        {
            currentChargingFx.Despawn();

            currentChargingFx = null;
        }
        if (castingType == ECastingType.Charge)
        {
            currentChargingFx = SpriteFx.Pool.Spawn(chargingFx, castPoint.position);

            currentChargingFx.SetParent(castPoint);
            currentChargingFx.SetBodyYPos(castHeight);
        }


    }

    /// <summary>
    /// Charge magic keeps channeling while the button is held; if released at tier 0 it cancels,
    /// otherwise it succeeds. Other casting types always succeed, and no current magic means
    /// cancel.
    /// </summary>
    EChannelingType GetChannelingMagic()
    {
        if (!currentUsingMagicServerside) return EChannelingType.Cancel;

        if (currentUsingMagicServerside.ContainedMagic.castingType == ECastingType.Charge)
        {
            if (isChannelingButtonDown) return EChannelingType.Channeling;

            if (ChargingTier == 0) return EChannelingType.Cancel;
        }

        return EChannelingType.Success;
    }

    void OnStartFireMagic(Vector2 motionFrom)
    {
        // Exceptions are logged and swallowed so that a failing fire does not break the cast
        // animation's flow.
        try
        {
            if (magicBook)
            {
                magicBook.castingState = 2;
            }

            // 서버 판정
            if (isServer)
            {
                if (currentUsingMagicServerside)
                {
                    // Fires with the tier reached by charging and passes this controller; the
                    // magic then counts as the last used one for GetLastUsedMagic.
                    currentUsingMagicServerside.FireCasting(motionFrom, castTargetPosServerside, 0.33f, ChargingTier, true, true, this);
                    lastUsedMagicServerside = currentUsingMagicServerside;
                }

                // 성공했다는 것을 클라에 알림
                RpcUseMagic(ECanUseSkillResult.Succeeded);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
        }
    }

    public int GetMultipleCastCount()
    {
        try
        {
            int multipleCastCount = 1;

            if (OnGetMultipleCastCount != null)
            {
                // Each subscriber is called separately because invoking a multicast Func directly
                // returns only the last result. Example: subscribers returning 1 and 2 give 4.
                var subscribers = OnGetMultipleCastCount.GetInvocationList();

                for (int i = 0; i < subscribers.Length; i++)
                {
                    multipleCastCount += ((Func<int>)subscribers[i])();
                }
            }

            return multipleCastCount;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error in GetMultipleCastCount");
            Debug.LogException(ex);

            // Any subscriber exception falls back to a single cast.
            return 1;
        }
    }

    /// <summary>
    /// Re-raises each skill that is reported as created to server-side listeners.
    /// </summary>
    public void OnSkillCreated(ActiveSkill skill)
    {
        OnCreateMagicServerside?.Invoke(skill);
    }

    void OnStopFireMagic()
    {

    }

    /// <summary>
    /// Clears all per-cast server state, resets the synced charge ratio to 0 and removes this
    /// cast's movement block if one was added.
    /// </summary>
    void OnEndCastAnimation()
    {
        RpcDestroyChargeFx();

        if (magicBook)
        {
            magicBook.castingState = 0;
        }

        currentUsingMagicServerside = null;
        isCasting = false;
        NetworkchargingRatioForUI = 0f;
        if (moveBlockedFromServer)
        {
            UnitAvatar.NetworkblockMoveByInput -= 1;
            moveBlockedFromServer = false;
        }

        OnEndCastMagicServerside?.Invoke();
    }

    [ClientRpc]
    void RpcDestroyChargeFx()
    {
        if (currentChargingFx)
        {
            currentChargingFx.Despawn();

            currentChargingFx = null;
        }

        if (currentCastingCircle)
        {
            if (currentCastingCircle.FX)
            {
                // The circle is detached and asked to end rather than despawned, so it can finish
                // its end animation where it stands.
                currentCastingCircle.FX.SetParent(null);
            }

            currentCastingCircle.EndRequest = true;

            currentCastingCircle = null;
        }
    }

    void HandleDied(DamageInstance damage)
    {
        if (magicBook)
        {
            // The magic book is destroyed when the avatar dies.
            Destroy(magicBook.gameObject);
            magicBook = null;
        }
    }

    bool GetUsingMagic()
    {
        return false;
    }


    [ClientRpc]
    void RpcUseMagic(ECanUseSkillResult res)
    {
        OnUsedMagicClientside?.Invoke(res);
    }

    /// <summary>
    /// Only relays the skip to listeners; this controller keeps no state for it.
    /// </summary>
    public void SkipCastMotion()
    {
        OnCastMotionSkippedServerside?.Invoke();
    }

    public Charm_Magic GetLastUsedMagic()
    {
        return lastUsedMagicServerside;
    }

    public void ClearLastUsedMagic()
    {
        lastUsedMagicServerside = null;
    }
}
