/*
 * Controls a hammer unit with two server-driven attacks. Index 0 is a normal swing and index 1 is
 * a spin attack that also shows a separate hammer effect animator. StartAttack locks movement,
 * raises staggerResist and records the index, then sends an RPC so clients play the matching
 * animation. Animation events then run the attack. StartAttackMove dashes toward the looked-at
 * point, and Update drives that dash. BeginFireAnimation creates the hit object from the index's
 * fire data. EndFireAnimation destroys it. EndAttackAnimation restores movement and hides the
 * hammer effect. attackPhase moves through Ready, Fire, EndOfAttack and None. CancelCurrentAction
 * runs every end step, so a cancel at any stage unwinds cleanly.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Unit_DuckSmith : UnitAvatar
{
    public Animator2D_SpriteRenderer hammerFxAnimator;
    public WeaponShoulder shoulder;
    public Transform attackPoint;

    public NewWeaponFireData attackFireData;
    public NewWeaponFireData spinAttackFireData;

    #region Life cycle
    private ProjectileBase currentSwing;
    /// <summary>
    /// Set by StartAttack and read by the dash speed switch and the fire switch, where 0 means
    /// normal and 1 means spin.
    /// </summary>
    private int curAttackIndex;
    private bool isAttackMoving;
    private Vector2 attackMovePoint;
    /// <summary>
    /// Captured in Awake so EndAttackMove can restore the normal speed after a dash.
    /// </summary>
    private float savedMoveSpeed;
    public bool IsAttacking { get; private set; }
    private Trigger attackAnimationTrigger = new Trigger();
    private Trigger spinAttackAnimationTrigger = new Trigger();
    /// <summary>
    /// Recomputed by the server every frame while attacking, always pointing 3 units toward the
    /// looked-at point, and used as the attack's end offset.
    /// </summary>
    private Vector3 attackDir = Vector3.zero;
    public float attackMoveSpeed = 12f;
    public float spinAttackMoveSpeed = 15f;
    protected override void Awake()
    {
        base.Awake();
        savedMoveSpeed = moveSpeed;
        
    }
    protected override void Start()
    {
        base.Start();
        hammerFxAnimator.SetTransition(SetHammerAnimationTransition());
        // The hammer effect stays hidden until a spin attack shows it.
        hammerFxAnimator.gameObject.SetActive(false);
    }

    protected override void Update()
    {
        // The dash runs before base.Update so this frame's Move call is already in place when the
        // base update runs.
        if(isServer)
        {
            if(isAttackMoving)
            {
                Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
                // Measured against the current looking position each frame, so the dash follows a
                // moving target and stops within 2 units of it.
                if(dir.magnitude < 2)
                    EndAttackMove();
                else
                    Move(dir.normalized);
            }
            if(IsAttacking)
            {
                attackDir = (CurrentLookingPosition - (Vector2)transform.position).normalized * 3;
            }
        }
        base.Update();
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> result = base.SetAnimationTransition();
        
        result.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() =>
        {
            return IsAvailableMoveByInput;
        })));

        result.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() =>
        {
            return !IsAvailableMoveByInput;
        })));

        result.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() =>
        {
            return attackAnimationTrigger.IsTriggered();
        })));

        result.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() =>
        {
            return attackAnimationTrigger.IsTriggered();
        })));
        
        result.Add(new FSMTransitionMetadata("MOVE", "SPINATTACK", new FSMTransitionCriteria(() =>
        {
            return spinAttackAnimationTrigger.IsTriggered();
        })));

        result.Add(new FSMTransitionMetadata("IDLE", "SPINATTACK", new FSMTransitionCriteria(() =>
        {
            return spinAttackAnimationTrigger.IsTriggered();
        })));

        result.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));

        result.Add(new FSMTransitionMetadata("SPINATTACK", "IDLE", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));
        
        return result;
    }
    
    public List<FSMTransitionMetadata> SetHammerAnimationTransition()
    {
        return new List<FSMTransitionMetadata>() 
        {
            new FSMTransitionMetadata("IDLE", "SPINATTACK", new FSMTransitionCriteria(() =>
            {
                // Enters the spin state while this instance's IsAttacking flag is true.
                return IsAttacking;
            })),
            new FSMTransitionMetadata("SPINATTACK", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),
            new FSMTransitionMetadata("SPINATTACK", "IDLE", new FSMTransitionCriteria(() =>
            {
                return !IsAttacking;
            }))
        };
    }
    #endregion

    #region Attack Skyfall.
    public void StartAttackMove()
    {
        if(!isServer)
            return;

        if(isAttackMoving)
            return; // 이미 이동중이다.

        isAttackMoving = true;
        // Forces move-by-input on so the dash moves the unit even though StartAttack set CanMove
        // false.
        forceMoveByInput.SetValue(true);
        // Any index other than 0 or 1 leaves the current speed unchanged.
        switch(curAttackIndex)
        {
            case 0:
                NetworkmoveSpeed = attackMoveSpeed;
            break;
            case 1:
                NetworkmoveSpeed = spinAttackMoveSpeed;
            break;
        }
        attackMovePoint = CurrentLookingPosition;
    }

    public void EndAttackMove()
    {
        if(!isServer)
            return;

        if(isAttackMoving == false)
            return;

        isAttackMoving = false;
        forceMoveByInput.SetValue(false);
        // Restores the speed captured in Awake and halts any leftover dash velocity.
        NetworkmoveSpeed = savedMoveSpeed;
        Stop();
    }

    public override void CancelCurrentAction()
    {
        // Unwinds in order: the active hit object is destroyed first, then the attack state is
        // cleared, then the dash is ended, before the base cancel runs.
        staggerResist = 0;
        EndFireAnimation();
        EndAttackAnimation();
        EndAttackMove();
        
        base.CancelCurrentAction();
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        attackAnimationTrigger.SetValue(false);
        spinAttackAnimationTrigger.SetValue(false);
    }

    public void StartAttack(int index)
    {
        if(!isServer)
            return;

        // Negative indices are rejected. Indices above 1 still lock the unit, but the switches in
        // RpcStartAttack, StartAttackMove and BeginFireAnimation do nothing for them.
        if(index < 0)
        {
            return;
        }

        if(IsAttacking == false)
        {
            IsAttacking = true;
            // Staggering is resisted for the whole attack. EndAttackAnimation and
            // CancelCurrentAction reset the value to 0.
            staggerResist = 100;
            curAttackIndex = index;
            RpcStartAttack(index);

            attackPhase = EMonsterAttackPhase.Ready;

            CanMove = false;
            // A low steering value lets the unit keep turning slowly toward its target during the
            // wind-up.
            steeringSpeed = 0.2f;
        }
    }

    [ClientRpc]
    private void RpcStartAttack(int index)
    {
        switch(index)
        {
            case 0:
            {
                attackAnimationTrigger.SetValue(true);
            }
            break;
            case 1:
            {
                spinAttackAnimationTrigger.SetValue(true);
                // Only the spin attack shows the hammer effect, which RpcDisableHammerFx hides
                // again.
                hammerFxAnimator.gameObject.SetActive(true);
            }
            break;
        }
    }

    public void EndAttackAnimation()
    {
        if(!isServer)
            return;

        if(IsAttacking)
        {
            IsAttacking = false;
            staggerResist = 0;

            attackPhase = EMonsterAttackPhase.None;
            
            CanMove = true;
            steeringSpeed = 1;

            RpcDisableHammerFx();
        }
    }

    [ClientRpc]
    private void RpcDisableHammerFx()
    {
        if (hammerFxAnimator.gameObject.activeSelf)
        {
            // Returns the hammer animator to its entry state before hiding it, so the next spin
            // starts from the beginning.
            hammerFxAnimator.SetEntryState();
            hammerFxAnimator.gameObject.SetActive(false);
        }
    }

    public void BeginFireAnimation()
    {
        if(!isServer)
            return;

        // Fires only from phase Ready (set by StartAttack), so a second fire event in the same attack does nothing.
        if(attackPhase == EMonsterAttackPhase.Ready)
        {
            attackPhase = EMonsterAttackPhase.Fire;
            switch(curAttackIndex)
            {
                case 0:
                {
                    // Places the swing origin 0.3 units along Vector3.right scaled by
                    // TopdownRigidbody.Direction.
                    Vector3 attackPos = transform.position + TopdownRigidbody.Direction * Vector3.right * 0.3f;
                    if(attackFireData)
                    {
                        attackFireData.CreateAttack(EDamageFromType.DirectAttack, 
                            RequestStandardDamage(), 
                            "BasicAttack",
                            false,
                            this,
                            attackPos,
                            attackPos + attackDir,
                            0,
                            (idx,swing)=>{
                                // Stores the spawned swing so EndFireAnimation can destroy it when
                                // the fire window closes.
                                currentSwing = swing;
                            });
                    }
                }
                break;

                case 1:
                {
                    if(spinAttackFireData)
                    {
                        spinAttackFireData.CreateAttack(EDamageFromType.DirectAttack, 
                            RequestStandardDamage(), 
                            "BasicAttack",
                            false,
                            this,
                            transform.position,
                            transform.position + attackDir,
                            0,
                            (idx,swing)=>{
                                currentSwing = swing;
                            });
                    }
                }
                break;
            }
        }
    }

    public void EndFireAnimation()
    {
        if(!isServer)
            return;

        // Runs only from the Fire phase, so a call from cancel or a repeated event after the swing
        // has ended does nothing.
        if(attackPhase == EMonsterAttackPhase.Fire)
        {
            attackPhase = EMonsterAttackPhase.EndOfAttack;
            if(currentSwing)
            {
                currentSwing.DestroySelf(false);
                currentSwing = null;
            }
        }
    }
    #endregion
}
