/*
 * Runs a networked enemy with four attack patterns: a leap with a follow-up strike, a series of
 * dagger throws that are then recalled, a vanish that reappears behind the target, and a spinning
 * four-way volley. Server-side entry methods and coroutines decide timing, move the unit and spawn
 * damaging projectiles. ClientRpc methods set one-shot Trigger flags that the state graph from
 * SetAnimationTransition reads to change animation states. Synced fields carry the choices that
 * those transitions test. CancelCurrentAction and OnRpcCancelCurrentAction undo every pattern's
 * coroutines, projectiles, dummies, hiding, triggers and warning lines.
 */
using Mirror;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.InteropServices;

public class Unit_PantherRogue : UnitAvatar
{
    [Header("Panther Rogue")]
    public Hitbox hitbox;

    /// <summary>
    /// Written only on the server, through IsAttacking, in BeginAttackAnimation and
    /// EndAttackAnimation. Mirror then replicates it to clients.
    /// </summary>
    [SyncVar]
    public bool isAttacking = false;

    /// <summary>
    /// Writes go through GeneratedSyncVarSetter with this field's own dirty mask, which marks the
    /// value for sync. Assigning isAttacking directly bypasses that.
    /// </summary>
    public bool NetworkisAttacking
    {
        get => isAttacking;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAttacking, 70368744177664uL, null);
    }

    /// <summary>
    /// Public to read, but only this class can write it, and every write is routed through the
    /// networked setter.
    /// </summary>
    public bool IsAttacking
    {
        get { return isAttacking; }
        private set { NetworkisAttacking = value; }
    }
    /// <summary>
    /// Set by JumpAttack, ThrowDagger and ShadowAttack, and used for aiming and dagger direction.
    /// It is tested with Unity's bool conversion, so a destroyed target counts as absent.
    /// </summary>
    private UnitAvatar curTarget;

    [Header("Pattern : Jump and Attack")]
    public float jumpAttackDistance = 2f;
    /// <summary>
    /// Upward velocity handed to SetGravityVelocity when Jump runs.
    /// </summary>
    public float jumpForce = 10f;
    public float meleeAttackDistance = 3.5f;
    private Trigger jumpAttackTrigger = new Trigger();
    private Trigger jumpAttackReadyTrigger = new Trigger();
    /// <summary>
    /// On the server this is true only for the length of JumpAttackReadyStart, because
    /// JumpAttackReadyEnd clears it at once. On clients it stays true until CancelCurrentAction.
    /// </summary>
    public bool IsJumpAttackReady { get; private set; }

    /// <summary>
    /// Selects the follow-up after the first leap strike: 0 is melee and 1 is the dagger fan. -1,
    /// set on cancel, matches neither transition nor any case in CreateJumpAttack_AfterAttack.
    /// </summary>
    [SyncVar]
    public int jumpAttackAfterType = -1;

    public int NetworkjumpAttackAfterType
    {
        get => jumpAttackAfterType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref jumpAttackAfterType, 140737488355328uL, null);
    }

    private Trigger jumpAttackAfterTrigger = new Trigger();

    /// <summary>
    /// Fan of line warnings for the post-leap dagger fan. Update re-aims them every frame and drops
    /// entries whose instance is no longer spawned.
    /// </summary>
    private List<UI_AOEWarning_RangeAttackLine> affterAttackWarningInstances = new List<UI_AOEWarning_RangeAttackLine>();

    [Header("Attack Point")]
    public WeaponShoulder shoulder;
    public Transform attackPoint;
    /// <summary>
    /// Used both for the size of the landing warning and for the landing attack spawned in Jump.
    /// </summary>
    public NewWeaponFireData jumpAttackFireData;
    public NewWeaponFireData jumpAttackFirstFireData;
    public NewWeaponFireData jumpAttackAfter_MeleeFireData;
    public GameObject throwDaggerPrefab;

    /// <summary>
    /// Last projectile reported through a CreateAttack callback. Each new attack overwrites it, and
    /// CancelCurrentAction despawns whichever one it holds.
    /// </summary>
    private ProjectileBase currentAttack;
    /// <summary>
    /// True from JumpAttackReadyEnd until the run is stopped, so only a run that actually started
    /// gets a StopRun call.
    /// </summary>
    [HideInInspector] public bool isJumpAttack = false;

    /// <summary>
    /// Computed on the server in CreateJumpAttackWarning and read later by Jump, so the warning and
    /// the landing attack share one point.
    /// </summary>
    [SyncVar]
    public Vector2 jumpAttackFirePosition = Vector2.zero;

    public Vector2 NetworkjumpAttackFirePosition
    {
        get => jumpAttackFirePosition;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref jumpAttackFirePosition, 281474976710656uL, null);
    }

    [Header("Pattern : Throw Dagger")]
    public GameObject magicThrowDaggerPrefab;
    public GameObject magicThrowDaggerLastPrefab;
    public GameObject stuckDaggeFxPrefab;
    public PantherRogueDagger daggerDummyPrefab;

    /// <summary>
    /// Number of throws in ThrowDaggerCoroutine and number of dummies from CreateThrowDaggerDummy.
    /// With 5 there are four normal throws and one last throw.
    /// </summary>
    public int returnDaggerCount = 5;
    public float secondThrowTypeCheckDistance = 2.5f;

    private Trigger throwDaggerTrigger = new Trigger();
    private Trigger throwTrigger = new Trigger();
    private Trigger throwLastTrigger = new Trigger();
    private Trigger throwDaggerReturnTrigger = new Trigger();
    private Trigger throwDaggerSecondTrigger = new Trigger();

    /// <summary>
    /// 0 spawns a 12-dagger ring and 1 spawns a 5-dagger fan in CreateThrowDagger_Second.
    /// ThrowDaggerCoroutine sets it to 1 before the second throw.
    /// </summary>
    [SyncVar]
    public int throwDaggerSecondType = -1;

    public int NetworkthrowDaggerSecondType
    {
        get => throwDaggerSecondType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref throwDaggerSecondType, 562949953421312uL, null);
    }

    /// <summary>
    /// Stuck-dagger effects added on clients by RpcCreateStuckFx and consumed by
    /// CreateThrowDagger_Return.
    /// </summary>
    private List<SpriteFx> stuckDaggerFxList = new List<SpriteFx>();
    /// <summary>
    /// Daggers still in flight that have CreateStuckFx hooked to their despawn event.
    /// </summary>
    private List<Bullet> throwDaggerList = new List<Bullet>();
    private List<GameObject> daggerDummyList = new List<GameObject>();

    /// <summary>
    /// Alternates 0 and 1 between throws, so consecutive throws swap between the THROW and
    /// THROW_SECOND states.
    /// </summary>
    [SyncVar]
    public int throwAnimationIndex = 0;

    public int NetworkthrowAnimationIndex
    {
        get => throwAnimationIndex;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref throwAnimationIndex, 1125899906842624uL, null);
    }

    /// <summary>
    /// Handshake flag, set only by ThrowReady and ThrowEnd. ThrowDaggerCoroutine polls it and does
    /// not advance unless both are called in turn.
    /// </summary>
    private bool isThrowReady = false;
    private Coroutine curThrowDaggerCoroutine;

    private List<UI_AOEWarning_RangeAttackLine> throwDaggerSecondAttackWarningInstances = new List<UI_AOEWarning_RangeAttackLine>();

    [Header("Pattern : Shadow Attack")]
    public NewWeaponFireData shadowAttackFireData;
    public Material hideFxMaterial;
    public Sprite hideStartFxSprite;
    public Sprite hideEndFxSprite;
    /// <summary>
    /// Seconds the shadow attack stays hidden after Hide before it moves next to the target.
    /// </summary>
    public float hidingTime = 1f;

    private Trigger shadowAttackTrigger = new Trigger();
    private Trigger shadowAttackEndHideTrigger = new Trigger();
    private Trigger shadowAttackEndTrigger = new Trigger();

    private Vector3 shadowAttackStartPos = Vector3.zero;

    /// <summary>
    /// Static, so every instance shares this one buffer. Each overlap query in
    /// ShadowAttackCoroutine fills at most five entries.
    /// </summary>
    private static Collider2D[] cachedHits = new Collider2D[5];
    /// <summary>
    /// Changed only by Hide and Show, and both coroutines wait on it before moving the unit.
    /// </summary>
    private bool isHiding = false;
    /// <summary>
    /// True while the rigidbody's hiddenType is Ghost. Cancel uses it to restore None.
    /// </summary>
    private bool isAttackingShadowAttack = false;
    /// <summary>
    /// The SHADOWATTACK_ATTACKING to SHADOWATTACK_ATTACKING_END transition fires while this is
    /// false. RpcSetShadowAttackAnimationTrigger resets it to false.
    /// </summary>
    private bool isShadowAttackRetry = false;
    private Coroutine curShadowAttackCoroutine;

    /// <summary>
    /// Raised by ShadowAttack before its coroutine starts and cleared by EndAttackAnimation or
    /// cancel. The client RPC that starts the animation checks it.
    /// </summary>
    [SyncVar]
    public bool isShadowAttack = false;

    public bool NetworkisShadowAttack
    {
        get => isShadowAttack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isShadowAttack, 2251799813685248uL, null);
    }

    public bool IsShadowAttack => isShadowAttack;

    [Header("Pattern : Windmill Attack")]
    public float windmillAttackMoveAngle = 10f;
    public float windmillAttackWarningTime = 0.5f;
    /// <summary>
    /// Total volleys. Half turn one way, and the rest turn the other way from angle 0.
    /// </summary>
    public float windmillAttackBulletCount = 10f;
    public float windmillAttackBulletInterval = 0.4f;
    public GameObject windmillAttackBulletPrefab;
    private List<UI_AOEWarning_RangeAttackLine> windmillAttackWarningInstances = new List<UI_AOEWarning_RangeAttackLine>();
    public Sprite windmillHideStartFxSprite;
    public Sprite windmillHideEndFxSprite;

    private Trigger hideTrigger = new Trigger();
    private Trigger endHideTrigger = new Trigger();
    private Trigger windmillThrowTrigger = new Trigger();
    private Trigger windmillEndTrigger = new Trigger();

    private Coroutine curWindmillAttackCoroutine;

    /// <summary>
    /// A single list handed to every dagger of a volley, so they share one collection. It is
    /// emptied on the server in BeginAttackAnimation.
    /// </summary>
    private List<CombatBehaviour> sharedTarget = new();

    /// <summary>
    /// Keeps both warning fans pointed at CurrentLookingPosition every frame. Lines sit 10 degrees
    /// apart and are centred on the look angle.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if(affterAttackWarningInstances.Count > 0)
        {
            float angleGap = 10f;
            // For 5 lines, fromAngle = 10*4*0.5 = 20, giving offsets of -20, -10, 0, 10 and 20
            // degrees.
            float fromAngle = angleGap * (affterAttackWarningInstances.Count - 1) * 0.5f;
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition - (Vector2)transform.position);
            for(int i = 0; i < affterAttackWarningInstances.Count; i++)
            {
                if (affterAttackWarningInstances[i].IsSpawned)
                {
                    float curAngle = angle + (-fromAngle + angleGap * i);
                    // The length of 7 matches the range of the daggers fired in
                    // CreateJumpAttack_AfterAttack.
                    Vector3 to = transform.position + BratavexUtility.GetVector3FromAngle(curAngle) * 7f;
                    affterAttackWarningInstances[i].SetFromTo(transform.position, to);
                }
                else
                {
                    // Decrementing i after RemoveAt keeps the loop on the entry that slid into the
                    // freed slot.
                    affterAttackWarningInstances.RemoveAt(i--);
                }
            }
        }

        if(throwDaggerSecondAttackWarningInstances.Count > 0)
        {
            float angleGap = 10f;
            float fromAngle = angleGap * (throwDaggerSecondAttackWarningInstances.Count - 1) * 0.5f;
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition - (Vector2)transform.position);
            for(int i = 0; i < throwDaggerSecondAttackWarningInstances.Count; i++)
            {
                if (throwDaggerSecondAttackWarningInstances[i].IsSpawned)
                {
                    Vector3 dir = BratavexUtility.GetVector3FromAngle(angle + (-fromAngle + angleGap * i));
                    // The length of 8 matches the base range of the type 1 fan in
                    // CreateThrowDagger_Second.
                    Vector3 to = transform.position + dir * 8f;
                    throwDaggerSecondAttackWarningInstances[i].SetFromTo(transform.position, to);
                }
                else
                {
                    throwDaggerSecondAttackWarningInstances.RemoveAt(i--);
                }
            }
        }
    }

    /// <summary>
    /// Adds this unit's states to the base graph. Every pattern is entered from IDLE or MOVE when
    /// its trigger fires, and then walks through its own states back to IDLE.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> ret = base.SetAnimationTransition();

        ret.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
        ret.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));

        ret.Add(new FSMTransitionMetadata("IDLE", "JUMPATTACK_READY", new FSMTransitionCriteria(() => jumpAttackReadyTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("MOVE", "JUMPATTACK_READY", new FSMTransitionCriteria(() => jumpAttackReadyTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_READY", "IDLE", new FSMTransitionCriteria(() => true), true));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_READY", "MOVE", new FSMTransitionCriteria(() => true), true));

        ret.Add(new FSMTransitionMetadata("IDLE", "JUMPATTACK_BEGIN", new FSMTransitionCriteria(() => jumpAttackTrigger.IsTriggered()), false));
        ret.Add(new FSMTransitionMetadata("MOVE", "JUMPATTACK_BEGIN", new FSMTransitionCriteria(() => jumpAttackTrigger.IsTriggered()), false));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_BEGIN", "JUMPATTACK_FIRST_ATTACK", new FSMTransitionCriteria(() => true), true));
        // Both the synced jumpAttackAfterType and the trigger must agree, so SetAfterAttack writes
        // the type before raising the trigger.
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_FIRST_ATTACK", "JUMPATTACK_AFTER_MELEE", new FSMTransitionCriteria(() => jumpAttackAfterType == 0 && jumpAttackAfterTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_FIRST_ATTACK", "JUMPATTACK_AFTER_RANGE", new FSMTransitionCriteria(() => jumpAttackAfterType == 1 && jumpAttackAfterTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_AFTER_MELEE", "IDLE", new FSMTransitionCriteria(() => true), true));
        ret.Add(new FSMTransitionMetadata("JUMPATTACK_AFTER_RANGE", "IDLE", new FSMTransitionCriteria(() => true), true));

        ret.Add(new FSMTransitionMetadata("IDLE", "THROWDAGGER_READY", new FSMTransitionCriteria(() => throwDaggerTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("MOVE", "THROWDAGGER_READY", new FSMTransitionCriteria(() => throwDaggerTrigger.IsTriggered())));

        // The THROW and THROW_SECOND states ping-pong on throwTrigger. throwAnimationIndex,
        // flipped after every throw, decides which direction is taken.
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_READY", "THROWDAGGER_THROW", new FSMTransitionCriteria(() => throwAnimationIndex == 0 && throwTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_THROW", "THROWDAGGER_THROW_SECOND", new FSMTransitionCriteria(() => throwAnimationIndex == 1 && throwTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_THROW_SECOND", "THROWDAGGER_THROW", new FSMTransitionCriteria(() => throwAnimationIndex == 0 && throwTrigger.IsTriggered()), isServer));

        // The last throw can leave from either throw state, whichever one the index left the
        // animation in.
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_THROW", "THROWDAGGER_THROW_LAST", new FSMTransitionCriteria(() => throwLastTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_THROW_SECOND", "THROWDAGGER_THROW_LAST", new FSMTransitionCriteria(() => throwLastTrigger.IsTriggered()), isServer));

        ret.Add(new FSMTransitionMetadata("THROWDAGGER_THROW_LAST", "THROWDAGGER_RETURN", new FSMTransitionCriteria(() => throwDaggerReturnTrigger.IsTriggered()), isServer));

        ret.Add(new FSMTransitionMetadata("THROWDAGGER_RETURN", "THROWDAGGER_SECOND_TYPE_0", new FSMTransitionCriteria(() => throwDaggerSecondType == 0 && throwDaggerSecondTrigger.IsTriggered()), isServer));
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_RETURN", "THROWDAGGER_SECOND_TYPE_1", new FSMTransitionCriteria(() => throwDaggerSecondType == 1 && throwDaggerSecondTrigger.IsTriggered()), isServer));

        ret.Add(new FSMTransitionMetadata("THROWDAGGER_SECOND_TYPE_0", "IDLE", new FSMTransitionCriteria(() => true), true));
        ret.Add(new FSMTransitionMetadata("THROWDAGGER_SECOND_TYPE_1", "IDLE", new FSMTransitionCriteria(() => true), true));

        ret.Add(new FSMTransitionMetadata("IDLE", "SHADOWATTACK_HIDE", new FSMTransitionCriteria(() => shadowAttackTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("MOVE", "SHADOWATTACK_HIDE", new FSMTransitionCriteria(() => shadowAttackTrigger.IsTriggered())));

        // The hide state ends only on the RPC that ShadowAttackCoroutine sends after moving the
        // unit.
        ret.Add(new FSMTransitionMetadata("SHADOWATTACK_HIDE", "SHADOWATTACK_ATTACKING", new FSMTransitionCriteria(() => shadowAttackEndHideTrigger.IsTriggered()), true));
        ret.Add(new FSMTransitionMetadata("SHADOWATTACK_ATTACKING", "SHADOWATTACK_ATTACKING_END", new FSMTransitionCriteria(() => !isShadowAttackRetry), true));
        ret.Add(new FSMTransitionMetadata("SHADOWATTACK_ATTACKING_END", "IDLE", new FSMTransitionCriteria(() => true), true));
        ret.Add(new FSMTransitionMetadata("SHADOWATTACK_ATTACKING_RETRY", "IDLE", new FSMTransitionCriteria(() => true), true));

        ret.Add(new FSMTransitionMetadata("IDLE", "HIDE", new FSMTransitionCriteria(() => hideTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("MOVE", "HIDE", new FSMTransitionCriteria(() => hideTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("HIDE", "SHOW", new FSMTransitionCriteria(() => endHideTrigger.IsTriggered()), true));

        ret.Add(new FSMTransitionMetadata("SHOW", "THROW_1ST", new FSMTransitionCriteria(() => windmillThrowTrigger.IsTriggered()), true));
        // The windmill volleys alternate between two throw states on every trigger, and
        // windmillEndTrigger returns to IDLE from either one.
        ret.Add(new FSMTransitionMetadata("THROW_1ST", "THROW_2ND", new FSMTransitionCriteria(() => windmillThrowTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("THROW_2ND", "THROW_1ST", new FSMTransitionCriteria(() => windmillThrowTrigger.IsTriggered())));
        ret.Add(new FSMTransitionMetadata("THROW_1ST", "IDLE", new FSMTransitionCriteria(() => windmillEndTrigger.IsTriggered()), true));
        ret.Add(new FSMTransitionMetadata("THROW_2ND", "IDLE", new FSMTransitionCriteria(() => windmillEndTrigger.IsTriggered()), true));

        return ret;
    }

    /// <summary>
    /// Stops all four patterns: coroutines, the pending projectile, the run, dagger hooks, dummies
    /// and the Ghost hidden type. Synced values are written only on the server.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        if (isShadowAttack)
        {
            NetworkisShadowAttack = false;
        }

        if (IsAttacking)
        {
            EndAttackAnimation();
        }

        if (currentAttack != null)
        {
            currentAttack.Despawn();
        }
        currentAttack = null;

        if (isJumpAttack)
        {
            StopRun(false);
            isJumpAttack = false;
        }
        IsJumpAttackReady = false;

        if (isServer)
        {
            NetworkjumpAttackAfterType = -1;
        }

        if(curThrowDaggerCoroutine != null)
        {
            StopCoroutine(curThrowDaggerCoroutine);
            curThrowDaggerCoroutine = null;
        }

        // Unhooking before the clear means daggers that despawn later no longer spawn stuck
        // effects or touch the list.
        foreach (var item in throwDaggerList)
        {
            item.onDespawn -= CreateStuckFx;
        }
        throwDaggerList.Clear();

        if(curShadowAttackCoroutine != null)
        {
            StopCoroutine(curShadowAttackCoroutine);
            curShadowAttackCoroutine = null;
        }

        if(curWindmillAttackCoroutine != null)
        {
            StopCoroutine(curWindmillAttackCoroutine);
            curWindmillAttackCoroutine = null;
        }

        // Skipped when the unit is dead, in which case hiddenType is left as it is.
        if (isAttackingShadowAttack && !IsDead)
        {
            isAttackingShadowAttack = false;
            TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.None;
        }

        // Destroys the dummies the server spawned in CreateThrowDaggerDummy. The list is empty on
        // peers that never created them.
        foreach(var item in daggerDummyList)
        {
            Destroy(item);
        }
        daggerDummyList.Clear();
    }

    /// <summary>
    /// Client-side part of a cancel. It makes a hidden unit visible again, removes stuck-dagger
    /// effects and clears the pattern triggers listed here so a stale one cannot fire a transition
    /// later. It also despawns all three warning fans.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        if (isHiding)
        {
            Show();
        }

        foreach(var item in stuckDaggerFxList)
        {
            item.Despawn();
        }
        stuckDaggerFxList.Clear();

        jumpAttackReadyTrigger.SetValue(false);
        jumpAttackTrigger.SetValue(false);
        throwDaggerTrigger.SetValue(false);
        throwTrigger.SetValue(false);
        throwLastTrigger.SetValue(false);
        throwDaggerReturnTrigger.SetValue(false);
        throwDaggerSecondTrigger.SetValue(false);
        jumpAttackAfterTrigger.SetValue(false);

        shadowAttackTrigger.SetValue(false);
        shadowAttackEndHideTrigger.SetValue(false);

        hideTrigger.SetValue(false);
        endHideTrigger.SetValue(false);
        windmillThrowTrigger.SetValue(false);
        windmillEndTrigger.SetValue(false);

        if (affterAttackWarningInstances.Count > 0)
        {
            for(int i = 0; i < affterAttackWarningInstances.Count; i++)
            {
                affterAttackWarningInstances[i].Despawn();
            }
            affterAttackWarningInstances.Clear();
        }

        if (throwDaggerSecondAttackWarningInstances.Count > 0)
        {
            for (int i = 0; i < throwDaggerSecondAttackWarningInstances.Count; i++)
            {
                throwDaggerSecondAttackWarningInstances[i].Despawn();
            }
            throwDaggerSecondAttackWarningInstances.Clear();
        }

        if(windmillAttackWarningInstances.Count > 0)
        {
            for (int i = 0; i < windmillAttackWarningInstances.Count; i++)
            {
                windmillAttackWarningInstances[i].Despawn();
            }
            windmillAttackWarningInstances.Clear();
        }
    }

    #region Attack

    /// <summary>
    /// Steering freezes on every peer. The server also flags the attack, blocks movement and starts
    /// a fresh shared hit list for the new attack.
    /// </summary>
    public void BeginAttackAnimation()
    {
        steeringSpeed = 0f;

        if (isServer)
        {
            IsAttacking = true;
            CanMove = false;

            sharedTarget.Clear();
        }
    }

    /// <summary>
    /// Restores steering and movement, clears the shadow flag and, on the server, turns back to
    /// face the target if it still exists.
    /// </summary>
    public void EndAttackAnimation()
    {
        steeringSpeed = 1f;

        if (isServer)
        {
            CanMove = true;
            IsAttacking = false;
            NetworkisShadowAttack = false;

            if (curTarget)
            {
                ForceAimToPosition(curTarget.transform.position);
            }
        }
    }

    #endregion

    #region Jump Attack

    public void JumpAttackReadyStart()
    {
        IsJumpAttackReady = true;

        // Clients return early from JumpAttackReadyEnd, so only the server clears the flag and
        // starts running.
        JumpAttackReadyEnd();
    }

    /// <summary>
    /// Starts the run on the server and records it in isJumpAttack so that JumpAttackRunningEnd or
    /// cancel can stop it.
    /// </summary>
    public void JumpAttackReadyEnd()
    {
        if (!isServer)
            return;

        IsJumpAttackReady = false;
        isJumpAttack = true;
        StartRun();
    }

    /// <summary>
    /// Does nothing unless a run is active, so repeated calls stop the run only once. force is
    /// passed straight through to StopRun.
    /// </summary>
    public void JumpAttackRunningEnd(bool force = false)
    {
        if (!isServer)
            return;

        if (isJumpAttack)
        {
            StopRun(force);
            isJumpAttack = false;
        }
    }

    /// <summary>
    /// Forcibly ends any run and records the target. It then has every client raise
    /// jumpAttackTrigger, which moves IDLE or MOVE to JUMPATTACK_BEGIN.
    /// </summary>
    public void JumpAttack(UnitAvatar target)
    {
        JumpAttackRunningEnd(true);
        curTarget = target;

        RpcJumpAttack();
    }

    [ClientRpc]
    void RpcJumpAttack()
    {
        jumpAttackTrigger.SetValue(true);
    }

    /// <summary>
    /// Fixes the landing point once on the server and writes it to the SyncVar. It also passes the
    /// point as an RPC argument, so the warning does not rely on the SyncVar having reached the
    /// client yet.
    /// </summary>
    public void CreateJumpAttackWarning()
    {
        if (isServer)
        {
            Vector2 toPoint = CurrentLookingPosition - (Vector2)transform.position;
            NetworkjumpAttackFirePosition = (Vector2)transform.position + toPoint.normalized * jumpAttackDistance;
            RpcCreateJumpAttackWarning(jumpAttackFirePosition);
        }
    }

    [ClientRpc]
    void RpcCreateJumpAttackWarning(Vector2 firePosition)
    {
        // With no CombatManager present the warning is always drawn. Otherwise the manager decides
        // per unit.
        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(firePosition, jumpAttackFireData.GetProjectileSize(), 0f, 0.5f, 0.25f, AOEWarningFactory.HostileWarningColor);
        }
    }

    /// <summary>
    /// Every peer applies the upward velocity. Only the server spawns the landing attack, at the
    /// stored point and aimed 2 units further along the same line. From (0,0) with a fire position
    /// of (2,0), the aim point is (4,0).
    /// </summary>
    public void Jump()
    {
        TopdownRigidbody.SetGravityVelocity(jumpForce);
        if (isServer)
        {
            var direction = jumpAttackFirePosition - (Vector2)transform.position;
            jumpAttackFireData.CreateAttack<ProjectileBase>(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                jumpAttackFirePosition,
                jumpAttackFirePosition + direction.normalized * 2f,
                2f,
                (idx, createdAttack) => { currentAttack = createdAttack; },
                null);
        }
    }
    #endregion

    #region Jump Attack_FirstAttack

    /// <summary>
    /// Server-only strike from the unit toward its look point, at the actor's centre height. It is
    /// kept in currentAttack for cancel.
    /// </summary>
    public void CreateJumpAttack_FirstAttack()
    {
        if (isServer)
        {
            jumpAttackFirstFireData.CreateAttack<ProjectileBase>(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                transform.position,
                CurrentLookingPosition,
                TopdownActor.CenterYPos,
                (idx, createdAttack) => { currentAttack = createdAttack; },
                null);
        }
    }

    public void CreateAffterAttackWarning()
    {
        if (isServer)
        {
            RpcCreateAffterAttackWarning();
        }
    }

    #endregion

    #region Jump Attack_AfterAttack
    [ClientRpc]
    void RpcCreateAffterAttackWarning()
    {
        if (affterAttackWarningInstances.Count > 0)
        {
            for (int i = 0; i < affterAttackWarningInstances.Count; i++)
            {
                affterAttackWarningInstances[i].Despawn();
            }
            affterAttackWarningInstances.Clear();
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            int warningCount = 5;
            float angleGap = 10f;
            float fromAngle = angleGap * (warningCount - 1) * 0.5f;
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition - (Vector2)transform.position);
            for(int i = 0; i < warningCount; i++)
            {
                float curAngle = angle + (-fromAngle + angleGap * i);
                Vector3 to = transform.position + BratavexUtility.GetVector3FromAngle(curAngle) * 7f;
                affterAttackWarningInstances.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, to, AOEWarningFactory.HostileWarningColor, 0.5f));
            }
        }
    }

    /// <summary>
    /// Server-only follow-up chosen by jumpAttackAfterType. Values other than 0 and 1 spawn
    /// nothing.
    /// </summary>
    public void CreateJumpAttack_AfterAttack()
    {
        if (isServer)
        {
            switch (jumpAttackAfterType)
            {
                case 0: // melee attack
                    jumpAttackAfter_MeleeFireData.CreateAttack<ProjectileBase>(
                        EDamageFromType.DirectAttack,
                        RequestStandardDamage(),
                        "BasicAttack",
                        false,
                        this,
                        transform.position,
                        CurrentLookingPosition,
                        TopdownActor.CenterYPos,
                        (idx, createdAttack) => { currentAttack = createdAttack; },
                        null);
                    break;
                // Fires five daggers along the same -20 to +20 degree rays as the warning. Each
                // starts 0.5 units out from the centre and travels 7 units, and all share
                // sharedTarget.
                case 1: // range attack
                    int warningCount = 5;
                    float angleGap = 10f;
                    float fromAngle = angleGap * (warningCount - 1) * 0.5f;
                    float angle = BratavexUtility.GetAngleFromVector(CurrentLookingPosition - (Vector2)transform.position);
                    for(int i = 0; i < warningCount; i++)
                    {
                        float curAngle = angle + (-fromAngle + angleGap * i);
                        Vector3 to = transform.position + BratavexUtility.GetVector3FromAngle(curAngle) * 7f;
                        CreateThrowDagger(sharedTarget, transform.position + BratavexUtility.GetVector3FromAngle(curAngle) * 0.5f, to);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Chooses the range follow-up and re-enables steering. The SyncVar is written before the RPC
    /// because the transition checks both.
    /// </summary>
    public void SetAfterAttack()
    {
        if (isServer)
        {
            NetworkjumpAttackAfterType = 1;
            steeringSpeed = 1f;
            RpcSetAfterAttack();
        }
    }

    [ClientRpc]
    void RpcSetAfterAttack()
    {
        jumpAttackAfterTrigger.SetValue(true);
    }
    #endregion

    #region Throw Dagger
    /// <summary>
    /// Halts movement, records the target and keeps the coroutine handle so that cancel can stop
    /// the sequence.
    /// </summary>
    public void ThrowDagger(UnitAvatar target)
    {
        Stop();
        curTarget = target;
        curThrowDaggerCoroutine = StartCoroutine(ThrowDaggerCoroutine());
    }

    [ClientRpc]
    void RpcSetThrowDagger()
    {
        throwDaggerTrigger.SetValue(true);
    }

    [ClientRpc]
    void RpcSetThrowTrigger(bool last)
    {
        // last selects throwLastTrigger, which leads to THROWDAGGER_THROW_LAST, instead of the
        // normal ping-pong trigger.
        if (!last)
        {
            throwTrigger.SetValue(true);
        }
        else
        {
            throwLastTrigger.SetValue(true);
        }
    }

    [ClientRpc]
    void RpcSetReturnThrowDaggerTrigger()
    {
        throwDaggerReturnTrigger.SetValue(true);
    }

    /// <summary>
    /// Drives the throw sequence by waiting for ThrowReady and then ThrowEnd once per throw. With
    /// returnDaggerCount 5, throws 0 to 3 use the normal trigger, throw 4 uses the last trigger,
    /// and the index runs 0, 1, 0, 1, 0. If ThrowReady is never called, the coroutine waits until
    /// cancel stops it.
    /// </summary>
    IEnumerator ThrowDaggerCoroutine()
    {
        NetworkthrowAnimationIndex = 0;
        RpcSetThrowDagger();

        for(int i = 0; i < returnDaggerCount; i++)
        {
            while (!isThrowReady)
                yield return null;

            if (i < returnDaggerCount - 1)
            {
                RpcSetThrowTrigger(false);
            }
            else
            {
                RpcSetThrowTrigger(true);
            }

            while (isThrowReady)
                yield return null;

            // Flips between 0 and 1 after each finished throw: (0+1)%2 = 1 and (1+1)%2 = 0.
            NetworkthrowAnimationIndex = (throwAnimationIndex + 1) % 2;
        }
        // After the recall animation completes its own ready/end cycle, the second throw is
        // prepared.
        RpcSetReturnThrowDaggerTrigger();

        while (!isThrowReady)
            yield return null;

        while (isThrowReady)
            yield return null;

        // Faces the target with free steering for 0.3 s while the fan warning shows. Steering then
        // locks, and 0.2 s later the second-throw state begins.
        if (isServer)
        {
            LookTarget();
            steeringSpeed = 1f;

            NetworkthrowDaggerSecondType = 1;
            RpcCreateThrowDaggerSecondAttackWarning();
            yield return new WaitForSeconds(0.3f);

            LockSteeringSpeed();
            yield return new WaitForSeconds(0.2f);

            RpcThrowDaggerSecond();
        }
    }

    public void LockSteeringSpeed()
    {
        if (isServer)
        {
            steeringSpeed = 0f;
        }
    }

    [ClientRpc]
    void RpcCreateThrowDaggerSecondAttackWarning()
    {
        if(throwDaggerSecondAttackWarningInstances.Count > 0)
        {
            for(int i = 0; i < throwDaggerSecondAttackWarningInstances.Count; i++)
            {
                throwDaggerSecondAttackWarningInstances[i].Despawn();
            }
            throwDaggerSecondAttackWarningInstances.Clear();
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            int warningCount = 5;
            float angleGap = 10f;
            float fromAngle = angleGap * (warningCount - 1) * 0.5f;
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition - (Vector2)transform.position);
            for(int i = 0; i < warningCount; i++)
            {
                Vector3 dir = BratavexUtility.GetVector3FromAngle(angle + (-fromAngle + angleGap * i));
                Vector3 to = transform.position + dir * 8f;
                throwDaggerSecondAttackWarningInstances.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, to, AOEWarningFactory.HostileWarningColor, 0.25f));
            }
        }
    }

    [ClientRpc]
    void RpcThrowDaggerSecond()
    {
        throwDaggerSecondTrigger.SetValue(true);
    }

    /// <summary>
    /// Server spawns one networked dummy per throw at attackPoint, under the unit's parent. Each
    /// gets an angle step of 360/returnDaggerCount times TopdownRigidbody.Direction (72 for 5
    /// daggers), its index, and the angle from attackPoint to the unit. The dummies are tracked so
    /// they can be destroyed.
    /// </summary>
    public void CreateThrowDaggerDummy()
    {
        if (isServer)
        {
            for (int i = 0; i < returnDaggerCount; i++)
            {
                var dummy = Instantiate(daggerDummyPrefab, attackPoint.position, Quaternion.identity, transform.parent);
                NetworkServer.Spawn(dummy.gameObject);
                dummy.Initialize(transform, 360f / returnDaggerCount * TopdownRigidbody.Direction, i, BratavexUtility.GetAngle(transform.position - attackPoint.position));
                daggerDummyList.Add(dummy.gameObject);
            }
        }
    }

    public void ThrowReady()
    {
        isThrowReady = true;
    }

    public void ThrowEnd()
    {
        isThrowReady = false;
    }

    /// <summary>
    /// Each throw destroys one random dummy, if any remain. It then fires a dagger toward the
    /// target, or toward the look point when there is none, with ±3 degrees of jitter. The dagger
    /// flies 1 to 2 units past the aim distance, so a target 4 units away gets a 5 to 6 unit
    /// flight.
    /// </summary>
    public void CreateThrowDagger_Stay()
    {
        if (isServer)
        {
            if(daggerDummyList.Count > 0)
            {
                var item = daggerDummyList.GetRandom();
                daggerDummyList.Remove(item);
                Destroy(item);
            }

            Vector2 dir = Vector2.zero;
            if (curTarget)
            {
                dir = curTarget.transform.position - transform.position;
            }
            else
            {
                dir = (CurrentLookingPosition - (Vector2)transform.position);
            }

            float angle = BratavexUtility.GetAngleFromVector(dir.normalized);
            var daggerInst = CreateMagicThrowDagger(null, transform.position, transform.position + BratavexUtility.GetVector3FromAngle(angle + Random.Range(-3f, 3f)) * (dir.magnitude + Random.Range(1f, 2f)), false);
            // When the dagger despawns, its final position becomes a stuck-dagger effect that the
            // recall later uses.
            daggerInst.onDespawn += CreateStuckFx;
            throwDaggerList.Add(daggerInst);
        }
    }

    /// <summary>
    /// Sends the dagger's final position to clients as an effect and stops tracking that dagger.
    /// </summary>
    void CreateStuckFx(Bullet bullet)
    {
        RpcCreateStuckFx(bullet.transform.position);
        throwDaggerList.Remove(bullet);
    }

    [ClientRpc]
    void RpcCreateStuckFx(Vector3 pos)
    {
        SpriteFx fx = SpriteFx.Pool.Spawn(stuckDaggeFxPrefab, pos);
        stuckDaggerFxList.Add(fx);
    }

    /// <summary>
    /// Every peer despawns its stuck effects. Where isServer holds, each effect's position also
    /// launches a dagger toward the unit, starting 0.5 units inward along that line and sharing
    /// sharedTarget.
    /// </summary>
    public void CreateThrowDagger_Return()
    {
        foreach(var item in stuckDaggerFxList)
        {
            var savePoint = item.transform.position;
            item.Despawn();

            if (isServer) // 해당 캐릭터들이 존재하는 서버에서만 타격 판정을 날림.
            {
                Vector3 toPoint = transform.position - savePoint;
                CreateMagicThrowDagger(sharedTarget, savePoint + toPoint.normalized * 0.5f, transform.position, false);
            }
        }
        stuckDaggerFxList.Clear();
    }

    /// <summary>
    /// Removes all remaining dummies and fires the pattern chosen by throwDaggerSecondType, using
    /// the last-dagger prefab. Unknown types fire nothing.
    /// </summary>
    public void CreateThrowDagger_Second()
    {
        if (isServer)
        {
            foreach(var item in daggerDummyList)
            {
                Destroy(item);
            }
            daggerDummyList.Clear();

            switch (throwDaggerSecondType)
            {
                // Ring of 12 daggers, 30 degrees apart, starting from a random offset between 0
                // and 30 degrees, each flying 4 to 6 units.
                case 0:
                    {
                        int count = 12;
                        float angleGap = 360f / count;
                        float startAngle = Random.Range(0f, angleGap);
                        for (int i = 0; i < count; i++)
                        {
                            Vector3 toAngel = BratavexUtility.GetVector3FromAngle(startAngle + angleGap * i);
                            Vector3 to = transform.position + toAngel * (5f + Random.Range(-1f, 1f));
                            CreateMagicThrowDagger(sharedTarget, transform.position + toAngel * 0.5f, to, true);
                        }
                    }
                    break;

                // Fan of five daggers matching the 8-unit warning lines, each flying 7 to 9 units.
                case 1:
                    {
                        int warningCount = 5;
                        float angleGap = 10f;
                        float fromAngle = angleGap * (warningCount - 1) * 0.5f;
                        float angle = BratavexUtility.GetAngle(CurrentLookingPosition - (Vector2)transform.position);
                        for(int i = 0; i < warningCount; i++)
                        {
                            Vector3 dir = BratavexUtility.GetVector3FromAngle(angle + (-fromAngle + angleGap * i));
                            Vector3 to = transform.position + dir * (8f + Random.Range(-1f, 1f));
                            CreateMagicThrowDagger(sharedTarget, transform.position + dir * 0.5f, to, true);
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// isLast picks the final-dagger prefab. Damage is requested fresh for each dagger, and targets
    /// are the hostile faction layers for a direct attack.
    /// </summary>
    Bullet CreateMagicThrowDagger(List<CombatBehaviour> sharedTarget, Vector3 from, Vector3 to, bool isLast = false)
    {
        return Bullet.Pool.Spawn(
            isLast ? magicThrowDaggerLastPrefab : magicThrowDaggerPrefab,
            from,
            false,
            EDamageFromType.DirectAttack,
            "BasicAttack",
            RequestStandardDamage(),
            0,
            1f,
            this,
            GetHostileFactionLayers(EDamageFromType.DirectAttack),
            TopdownActor.CenterYPos,
            from,
            to,
            sharedTarget);
    }

    Bullet CreateThrowDagger(List<CombatBehaviour> sharedTarget, Vector3 from, Vector3 to)
    {
        return Bullet.Pool.Spawn(
            throwDaggerPrefab,
            from,
            false,
            EDamageFromType.DirectAttack,
            "BasicAttack",
            RequestStandardDamage(),
            0,
            1f,
            this,
            GetHostileFactionLayers(EDamageFromType.DirectAttack),
            TopdownActor.CenterYPos,
            from,
            to,
            sharedTarget);
    }
    #endregion

    #region Shadow Attack
    /// <summary>
    /// The flag is raised before the coroutine starts so that the client RPC's isShadowAttack check
    /// passes.
    /// </summary>
    public void ShadowAttack(UnitAvatar target)
    {
        Stop();

        NetworkisShadowAttack = true;
        curTarget = target;
        curShadowAttackCoroutine = StartCoroutine(ShadowAttackCoroutine());
    }

    [ClientRpc]
    void RpcSetShadowAttackAnimationTrigger()
    {
        // If the synced flag has been cleared, for example by a cancel, no hide animation starts.
        if (!isShadowAttack)
            return;
        shadowAttackTrigger.SetValue(true);
        isShadowAttackRetry = false;
    }

    [ClientRpc]
    void RpcSetShadowAttackEndHideAnimationTrigger()
    {
        shadowAttackEndHideTrigger.SetValue(true);
    }

    /// <summary>
    /// Waits for Hide and then for hidingTime. It then looks for a clear spot 1 unit from the
    /// target, starting on the side opposite the target's aim and widening the search in 10 degree
    /// steps both ways. If a spot is found the unit is clamped into the active prevent areas and
    /// moved there, and 0.1 s later the hide ends.
    /// </summary>
    IEnumerator ShadowAttackCoroutine()
    {
        yield return new WaitForSeconds(0.1f);
        RpcSetShadowAttackAnimationTrigger();

        while (!isHiding)
            yield return null;

        yield return new WaitForSeconds(hidingTime);

        if (curTarget)
        {
            // A target aiming along 0 degrees gives a start of 180, so the first probe is directly
            // behind it. Later probes are 170 and 190, then 160 and 200, and so on up to ±170.
            float targetToDir = BratavexUtility.GetAngle(curTarget.AimedPosition - (Vector2)curTarget.transform.position) + 180f;
            Vector3 to = curTarget.transform.position;
            bool found = false;
            for (float radius = 0f; radius < 180f; radius += 10f)
            {
                for (int i = -1; i < 2; i += 2)
                {
                    float dir = targetToDir + radius * i;
                    int overlapCount = BratavexPhysics2D.OverlapCircle(curTarget.transform.position + BratavexUtility.GetVector3FromAngle(dir) * 1f, 0.75f, cachedHits, CombatManager.BlockCharacterLayerMask);
                    // A probe counts as clear when nothing blocks it, or when the only hit is the
                    // target itself.
                    if (overlapCount == 0 || (overlapCount == 1 && cachedHits[0].transform == curTarget.transform))
                    {
                        to = curTarget.transform.position + BratavexUtility.GetVector3FromAngle(dir) * 1f;
                        found = true;
                        break;
                    }
                }
                if (found)
                    break;
            }

            if (found)
            {
                // 프리즈 영역과 충돌검사하여 충돌 방지
                for (int i = 0; i < 5; i++)
                {
                    // Each enabled slot clamps the point into its own rectangle. When several
                    // slots are enabled, later slots override earlier ones.
                    if (TopdownRigidbody.isPreventPosition[i])
                    {
                        to.x = Mathf.Clamp(to.x, TopdownRigidbody.preventAreaBottomLeft[i].x, TopdownRigidbody.preventAreaTopRight[i].x);
                        to.y = Mathf.Clamp(to.y, TopdownRigidbody.preventAreaBottomLeft[i].y, TopdownRigidbody.preventAreaTopRight[i].y);
                    }
                }

                // If no probe is clear, the unit stays where it hid and the hide still ends.
                ReqSetPosition(to, true);
            }
        }
        yield return new WaitForSeconds(0.1f);
        RpcSetShadowAttackEndHideAnimationTrigger();
    }

    /// <summary>
    /// Server-only strike from the unit's position toward its look point. It is stored in
    /// currentAttack for cancel.
    /// </summary>
    public void CreateShadowAttack()
    {
        if (isServer)
        {
            shadowAttackFireData.CreateAttack<ProjectileBase>(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                transform.position + Vector3.down * 0.0001f,
                CurrentLookingPosition,
                TopdownActor.CenterYPos,
                (idx, createdAttack) => { currentAttack = createdAttack; },
                null);
        }
    }

    /// <summary>
    /// Puts the rigidbody in Ghost hidden mode until ShadowAttackEnd or cancel sets it back to
    /// None, and on the server faces the target.
    /// </summary>
    public void ShadowAttackStart()
    {
        shadowAttackStartPos = transform.position;
        isAttackingShadowAttack = true;

        if (TopdownRigidbody)
        {
            TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.Ghost;
        }

        if (isServer && curTarget)
        {
            ForceAimToPosition(curTarget.transform.position);
        }
    }

    public void ShadowAttackEnd()
    {
        // 공격 도중 다른 기믹으로 캔슬되는 경우도 존재하기때문에, 이 경우엔 함수 실행이 될 수도 있다.
        isAttackingShadowAttack = false;
        if (TopdownRigidbody)
        {
            TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.None;
        }
    }

    public void LookTarget()
    {
        if (isServer && curTarget)
        {
            ForceAimToPosition(curTarget.transform.position);
        }
    }

    public void HideShadow()
    {
        TopdownActor.SetActiveShadow(false);
    }
    #endregion

    #region Windmill Attack

    /// <summary>
    /// Server only. The handle lets cancel stop the sequence partway through.
    /// </summary>
    public void WindmillAttack(Vector2 centerPosition)
    {
        if (isServer)
        {
            curWindmillAttackCoroutine = StartCoroutine(WindmillAttackCoroutine(centerPosition));
        }
    }

    /// <summary>
    /// Timeline: hide after 0.1 s, then once hidden move to centerPosition. After 1.5 s reappear,
    /// after 0.25 s show the warnings, and after windmillAttackWarningTime start the volleys. After
    /// the last volley there is a 0.5 s pause and then EndAttackAnimation.
    /// </summary>
    IEnumerator WindmillAttackCoroutine(Vector2 centerPosition)
    {
        yield return new WaitForSeconds(0.1f);
        RpcHideAnimationTrigger();
        
        while (!isHiding)
            yield return null;

        ReqSetPosition(centerPosition, true);
        yield return new WaitForSeconds(1.5f);
        RpcEndHideAnimationTrigger();

        yield return new WaitForSeconds(0.25f);
        RpcCreateWindmillAttackWarning();

        yield return new WaitForSeconds(windmillAttackWarningTime);
        float curAngle = 0f;
        int curDir = Random.Range(0, 2) == 0 ? 1 : -1; // 회전 방향
        int bulletCounter = 0;
        int phase = 0;
        // With 10 volleys, 10 degree steps and curDir 1, volleys 1 to 5 sit at 0, 10, 20, 30 and
        // 40 degrees. The angle then resets, and volleys 6 to 10 sit at 0, -10, -20, -30 and -40.
        // An odd count such as 9 switches after volley 5, because the switch point is 4.5.
        float phaseChangeCount = windmillAttackBulletCount / 2;
        while (bulletCounter < windmillAttackBulletCount)
        {
            // There is no wait before the first volley, which fires right after the warning time.
            if(bulletCounter > 0)
            {
                yield return new WaitForSeconds(windmillAttackBulletInterval);
            }
            RpcWindmillThrowTrigger();

            // Four bullets 90 degrees apart, each flying 7 units at height 0.25 with no shared
            // target list.
            for(int i = 0; i < 4; i++)
            {
                Bullet.Pool.Spawn(
                    windmillAttackBulletPrefab,
                    transform.position,
                    false,
                    EDamageFromType.DirectAttack,
                    "BasicAttack", RequestStandardDamage(),
                    0,
                    1f,
                    this,
                    GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    0.25f,
                    transform.position,
                    transform.position + BratavexUtility.GetVector3FromAngle(curAngle + 90f * i) * 7f,
                    null);
            }

            if(phase == 0)
            {
                curAngle += windmillAttackMoveAngle * curDir;
                bulletCounter++;
                if(bulletCounter >= phaseChangeCount)
                {
                    phase = 1;
                    curAngle = 0f;
                }
            }
            else
            {
                curAngle += windmillAttackMoveAngle * -curDir;
                bulletCounter++;
            }
        }
        RpcWindmillEndTrigger();

        yield return new WaitForSeconds(0.5f);
        EndAttackAnimation();
    }

    [ClientRpc]
    void RpcHideAnimationTrigger()
    {
        hideTrigger.SetValue(true);
    }

    [ClientRpc]
    void RpcEndHideAnimationTrigger()
    {
        endHideTrigger.SetValue(true);
    }

    /// <summary>
    /// Four 7-unit lines at 90, 180, 270 and 360 degrees, the same directions as the first volley
    /// at angle 0.
    /// </summary>
    [ClientRpc]
    void RpcCreateWindmillAttackWarning()
    {
        if(windmillAttackWarningInstances.Count > 0)
        {
            for (int i = 0; i < windmillAttackWarningInstances.Count; i++)
            {
                windmillAttackWarningInstances[i].Despawn();
            }
            windmillAttackWarningInstances.Clear();
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            for (int i = 0; i < 4; i++)
            {
                float angle = 90f + 90f * i;
                Vector3 to = transform.position + BratavexUtility.GetVector3FromAngle(angle) * 7f;
                windmillAttackWarningInstances.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, to, AOEWarningFactory.HostileWarningColor, windmillAttackWarningTime));
            }
        }
    }

    [ClientRpc]
    void RpcWindmillThrowTrigger()
    {
        windmillThrowTrigger.SetValue(true);
    }

    [ClientRpc]
    void RpcWindmillEndTrigger()
    {
        windmillEndTrigger.SetValue(true);
    }

    public void CreateHideFx_Windmill()
    {
        CreateHideFx(windmillHideStartFxSprite);
    }

    public void CreateHideEndFx_Windmill()
    {
        CreateHideEndFx(windmillHideEndFxSprite);
    }

    #endregion

    /// <summary>
    /// Does nothing if already hidden, so the decrement of canBeTarget happens once per hide and
    /// Show's increment balances it.
    /// </summary>
    public void Hide()
    {
        if (!isHiding)
        {
            isHiding = true;

            hitbox.gameObject.SetActive(false);
            TopdownActor.SetActiveShadow(false);

            NetworkcanBeTarget = (sbyte)(canBeTarget - 1);
        }
    }

    /// <summary>
    /// Reverses Hide only when hidden, which keeps the canBeTarget counter balanced.
    /// </summary>
    public void Show()
    {
        if (isHiding)
        {
            isHiding = false;

            hitbox.gameObject.SetActive(true);
            TopdownActor.SetActiveShadow(true);

            NetworkcanBeTarget = (sbyte)(canBeTarget + 1);
        }
    }

    public void CreateHideFx()
    {
        CreateHideFx(hideStartFxSprite);
    }

    /// <summary>
    /// Spawns four silhouettes at the unit, for i from 1 to 4, each drifting outward at speed 2.
    /// The directions are 45+90i degrees: 135, 225, 315 and 405 (that is, 45).
    /// </summary>
    void CreateHideFx(Sprite sprite)
    {
        for (int i = 1; i < 5; i++)
        {
            SilhouetteFx fx = SilhouetteFx.Pool.Spawn(transform.position + Vector3.down * 0.001f);
            fx.SetSprite(sprite, Color.white, transform.localScale, 0.5f);
            fx.SetMaterial(hideFxMaterial);

            if (i > 0)
            {
                Vector2 dir = BratavexUtility.GetVector2FromAngle(45f + 90f * i);
                fx.SetMoveVelocity(dir * 2, dir * 0f, 3);
            }
        }
    }

    public void CreateHideEndFx()
    {
        CreateHideEndFx(hideEndFxSprite);
    }

    /// <summary>
    /// Spawns one still silhouette at the centre and four offset 0.3 units (0.15*2) along the
    /// diagonals. Each of the four moves back through the centre at 180 degrees from its offset.
    /// For example, i=1 sits at 135 degrees and moves along 315 degrees.
    /// </summary>
    void CreateHideEndFx(Sprite sprite)
    {
        float dis = 2f;
        for (int i = 0; i < 5; i++)
        {
            Vector3 pos = transform.position;
            if (i > 0)
            {
                pos += BratavexUtility.GetVector3FromAngle(45f + 90f * i) * (0.15f * dis);
            }
            SilhouetteFx fx = SilhouetteFx.Pool.Spawn(pos + Vector3.down * 0.001f);
            fx.SetSprite(sprite, Color.white, transform.localScale, 0.15f);
            fx.SetMaterial(hideFxMaterial);

            if (i > 0)
            {
                Vector2 dir = BratavexUtility.GetVector2FromAngle(45f + 90f * i + 180f);
                fx.SetMoveVelocity(dir * dis, dir * dis, 1);
            }
        }
    }

    /// <summary>
    /// Destroys the whole GameObject, not just this component.
    /// </summary>
    public void DestroyCorpse()
    {
        Destroy(gameObject);
    }
}
