/*
 * Drives a unit that switches between hidden and shown and fires a delayed line attack, with the
 * server owning the state and SyncVars carrying isHiding, isReadyToAttack, isFiring and
 * firePointIndex to clients. An attack runs in order: SetReadyToAttack, then Attack, which sets
 * IsAttacking and has every client draw a warning line. Update on the server then counts down
 * attackDelayTimer, sets isFiring and picks the upper or lower fire point. The animation FSM
 * enters ATTACK or ATTACK_LOWER, FireAnimation creates the hit, and EndAttackAnimation resets the
 * flags. Hiding also goes through the FSM, and TurnOnHide and TurnOffHide raise OnHide and OnShow
 * on the server.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_SkelFlower : UnitAvatar
{
    /// <summary>
    /// Show fragments are copied each time the unit comes out of hiding; die fragments are moved
    /// and activated on death.
    /// </summary>
    [Header("SkelFlower")]
    public List<Unit_LibraryLivingStatue_Fragment> showFragments = new List<Unit_LibraryLivingStatue_Fragment>();
    public List<Unit_LibraryLivingStatue_Fragment> dieFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    public Hitbox hitbox;
    public NewWeaponFireData fireData;
    public Transform firePoint;
    public Transform firePoint_lower;
    [SyncVar]
    public int firePointIndex = 0;

    public int NetworkfirePointIndex
    {
        get => firePointIndex;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref firePointIndex, 70368744177664uL, null);
    }

    /// <summary>
    /// Its time is both the server's wait before firing and the lifetime given to the client
    /// warning line, which keeps the two in step.
    /// </summary>
    public Timer attackDelayTimer = new Timer(1f);
    /// <summary>
    /// Client-side warning line for the current attack, kept so Update can re-aim it and
    /// DespawnWarning can remove it.
    /// </summary>
    private UI_AOEWarning_RangeAttackLine warningInstance;
    /// <summary>
    /// Local flag set by TurnOnHide and TurnOffHide, separate from the synced isHiding; the FSM
    /// needs both to be true before it goes from IDLE to HIDE.
    /// </summary>
    public bool IsHide { get; private set; } = true;
    [SyncVar]
    public bool isHiding = true;

    public bool NetworkisHiding
    {
        get => isHiding;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isHiding, 140737488355328uL, null);
    }

    /// <summary>
    /// Not synced: Attack sets it wherever it runs, EndAttackAnimation clears it only on the
    /// server, and Update reads it only on the server.
    /// </summary>
    public bool IsAttacking { get; private set; } = false;
    [SyncVar]
    public bool isReadyToAttack = false;

    public bool NetworkisReadyToAttack
    {
        get => isReadyToAttack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isReadyToAttack, 281474976710656uL, null);
    }

    [SyncVar]
    public bool isFiring = false;

    public bool NetworkisFiring
    {
        get => isFiring;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isFiring, 562949953421312uL, null);
    }

    public bool IsHiding => isHiding;
    public bool IsReadyToAttack => isReadyToAttack;

    /// <summary>
    /// Guards both collider switches so canBeTarget changes at most once per switch and its count
    /// stays balanced.
    /// </summary>
    private bool isColliderOn = true;

    public event Action OnHide;
    public event Action OnShow;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The unit starts with its hitbox off and canBeTarget one lower until TurnOnCollider is
        // called.
        TurnOffCollider();
    }

    protected override void Update()
    {
        base.Update();

        var lookingDir = (Vector3)CurrentLookingPosition - transform.position;
        var angle = BratavexUtility.GetAngle(lookingDir);

        if (warningInstance && warningInstance.IsSpawned)
        {
            var vec = BratavexUtility.GetVector3FromAngle(angle);
            // Warning length is the distance to the looking position plus one, capped at 6: a
            // target 3 units away gives 4, and one 10 away gives 6.
            float length = 6f;
            if (lookingDir.magnitude + 1f < length) length = lookingDir.magnitude + 1f;
            warningInstance.SetFromTo(transform.position, transform.position + vec * length);
        }

        // Everything below changes synced or server-only state, so clients stop after re-aiming
        // their warning line.
        if (!isServer) return;

        if (this.IsAttacking
            && !this.isFiring)
        {
            // When the delay ends, the unit locks its facing to the aim and starts firing; the FSM
            // chooses ATTACK or ATTACK_LOWER from firePointIndex once it sees isFiring.
            if (attackDelayTimer.Update(Time.deltaTime))
            {
                this.lookAtAimedDir = true;
                NetworkisFiring = true;
                // An aim angle past 90 degrees either way, such as 120 or -150, selects the lower
                // fire point; an angle of 45 selects the upper one.
                if (Mathf.Abs(angle) > 90f)
                    NetworkfirePointIndex = 1;
                else
                    NetworkfirePointIndex = 0;
            }
            else if (attackDelayTimer.Ratio > 0.75f)
            {
                // In the last quarter of the delay, steering is set to zero, which freezes the aim
                // for the rest of the wait until EndAttackAnimation restores it to 1.
                if (steeringSpeed > 0.1f)
                {
                    steeringSpeed = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Only the synced flag changes here; the FSM reacts by going from IDLE to IN to HIDE, and back
    /// through OUT to IDLE once Show clears it.
    /// </summary>
    public void Hide()
    {
        if (IsHiding) return;
        NetworkisHiding = true;
        NetworkisReadyToAttack = false; // Prevent attack while hiding
    }
    public void Show()
    {
        if (IsHiding == false) return;
        NetworkisHiding = false;
    }

    public void TurnOnHide()
    {
        this.IsHide = true;
        this.lookAtAimedDir = true;

        // The local flags change on every peer, but OnHide listeners are raised only on the
        // server.
        if (!isServer)
            return;

        this.OnHide?.Invoke();
    }
    public void TurnOffHide()
    {
        this.IsHide = false;
        this.lookAtAimedDir = false;

        // Each call instantiates new copies under the unit's parent and leaves the template
        // fragments untouched.
        if (showFragments.Count > 0)
        {
            foreach (var fragment in showFragments)
            {
                var go = Instantiate(fragment.gameObject, fragment.transform.position, Quaternion.identity, this.transform.parent);
                go.SetActive(true);
            }
        }

        if (!isServer)
            return;

        this.OnShow?.Invoke();
    }

    public void TurnOffCollider()
    {
        if (!isServer) return;
        if (this.isColliderOn)
        {
            this.hitbox.gameObject.SetActive(false);
            this.isColliderOn = false;
            // canBeTarget works as a count: switching the hitbox off lowers it by one rather than
            // setting a fixed value, and TurnOnCollider adds the one back.
            NetworkcanBeTarget = (sbyte)(this.canBeTarget - 1);
        }
    }
    public void TurnOnCollider()
    {
        if (!isServer) return;
        if (!this.isColliderOn)
        {
            this.hitbox.gameObject.SetActive(true);
            NetworkcanBeTarget = (sbyte)(this.canBeTarget + 1);
            this.isColliderOn = true;
        }
    }

    /// <summary>
    /// Attack needs this flag; Hide clears it and EndAttackAnimation sets it again.
    /// </summary>
    public void SetReadyToAttack()
    {
        NetworkisReadyToAttack = true;
    }

    public void DespawnWarning()
    {
        if (warningInstance)
            warningInstance.Despawn();
        warningInstance = null;
    }

    /// <summary>
    /// IN, OUT, ATTACK and ATTACK_LOWER each leave on an always-true criterion, and they are the
    /// only transitions built with the final flag set to true.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var transitions = base.SetAnimationTransition();

        // Hide
        transitions.Add(new FSMTransitionMetadata("IDLE", "HIDE", new FSMTransitionCriteria(() => this.IsHide && this.IsHiding), false));
        transitions.Add(new FSMTransitionMetadata("HIDE", "OUT", new FSMTransitionCriteria(() => this.IsHiding == false), false));
        transitions.Add(new FSMTransitionMetadata("IDLE", "IN", new FSMTransitionCriteria(() => this.IsHiding == true), false));
        // While hidden, the unit switches between HIDE and MOVE as IsAvailableMoveByInput changes.
        transitions.Add(new FSMTransitionMetadata("HIDE", "MOVE", new FSMTransitionCriteria(() => this.IsAvailableMoveByInput), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "HIDE", new FSMTransitionCriteria(() => this.IsAvailableMoveByInput == false), false));

        transitions.Add(new FSMTransitionMetadata("IN", "HIDE", new FSMTransitionCriteria(() => true), true));
        transitions.Add(new FSMTransitionMetadata("OUT", "IDLE", new FSMTransitionCriteria(() => true), true));


        // isFiring and firePointIndex are both synced, so clients pick the same attack animation
        // as the server.
        transitions.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => this.isFiring && firePointIndex == 0), false));
        transitions.Add(new FSMTransitionMetadata("IDLE", "ATTACK_LOWER", new FSMTransitionCriteria(() => this.isFiring && firePointIndex == 1), false));

        transitions.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));
        transitions.Add(new FSMTransitionMetadata("ATTACK_LOWER", "IDLE", new FSMTransitionCriteria(() => true), true));
        return transitions;
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
        // Cancelling removes the client warning line and, on the server, clears the attack flags
        // so that a new attack can start.
        DespawnWarning();
        EndAttackAnimation();
    }

    protected override void DieClientside()
    {
        base.DieClientside();
        if (dieFragments.Count > 0)
        {
            foreach (var fragment in dieFragments)
            {
                // Each fragment is reparented to the unit's parent before activation, so it no
                // longer follows the unit's own transform.
                fragment.transform.SetParent(this.transform.parent);
                fragment.gameObject.SetActive(true);
            }
        }
    }

    public void Attack()
    {
        // Rejected unless the unit is ready and no attack is already counting down or firing;
        // clearing isReadyToAttack means the next attack needs SetReadyToAttack or
        // EndAttackAnimation first.
        if (IsReadyToAttack == false) return;
        if (isFiring) return;
        if (IsAttacking) return;
        NetworkisFiring = false;
        NetworkisReadyToAttack = false;
        IsAttacking = true;
        // Sent to every client, and each one draws its own warning line.
        this.RpcCreateAttackWarning();
    }

    [ClientRpc]
    void RpcCreateAttackWarning()
    {
        DespawnWarning();
        // Any line left from a previous attack is removed first; a new line is drawn when no
        // CombatManager exists or when it allows warnings for this unit.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            var lookingDir = (Vector3)CurrentLookingPosition - transform.position;
            var angle = BratavexUtility.GetAngle(lookingDir);
            var vec = BratavexUtility.GetVector3FromAngle(angle);
            float length = 6f;
            if (lookingDir.magnitude + 1f < length) length = lookingDir.magnitude + 1f;
            // Uses the same length rule as Update and lasts attackDelayTimer.time, matching the
            // server's wait before firing.
            warningInstance = AOEWarningFactory.CreateAoe_RangeAttackLine(transform.position, transform.position + vec * length, AOEWarningFactory.HostileWarningColor, attackDelayTimer.time);
        }
    }
    /// <summary>
    /// Server-only reset after an attack: the unit is ready again at once, steering returns to 1
    /// and facing is no longer locked to the aim.
    /// </summary>
    public void EndAttackAnimation()
    {
        if (!isServer) return;
        IsAttacking = false;
        NetworkisFiring = false;
        NetworkisReadyToAttack = true;
        steeringSpeed = 1f;
        lookAtAimedDir = false;
    }

    public void FireAnimation()
    {
        if (!isServer) return;
        // Works in 2D: the end point lies 5 units from the chosen fire point along the aim; if the
        // looking position equals the unit's position, the normalized vector is zero and start and
        // end coincide.
        var lookingDir = (Vector2)CurrentLookingPosition - (Vector2)transform.position;
        var startPosition = firePointIndex == 0 ? firePoint.position : firePoint_lower.position;
        var endPosition = startPosition + (Vector3)lookingDir.normalized * 5f;
        fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, startPosition, endPosition, 0.25f);
    }

}
