/*
 * Runs a melee lizard unit with two behaviours: a forward swing with an optional dash toward the
 * look position, and a rage meter that fills over time and whenever it is hit or lands a swing.
 * When the meter reaches 100 and the unit is free, it enters rage mode with super armor. It then
 * spins, draining rage and spawning whirlwind attacks on a timer until rage runs out. The public
 * Start/Begin/End methods set the flags that the animation transitions read, and rage must advance
 * in order: BeginRageMode, then StartRageAttackMove, then StopRageAttackMove, then EndRageMode.
 */
using System;
using System.Collections.Generic;
using Febucci.UI;
using Mirror;
using UnityEngine;

public class Unit_LizardAxeman : UnitAvatar
{
    /// <summary>
    /// attck 변수
    /// </summary>
    Trigger attackAnimationTrigger = new Trigger();
    /// <summary>
    /// Recomputed every frame while IsAttacking as a 3-unit vector toward the look position, and
    /// used as the swing's end offset.
    /// </summary>
    Vector3 attackDir = Vector3.zero;
    public Transform attackPoint;
    public float attackMoveSpeed = 12f;
    /// <summary>
    /// Guards StartAttackMove and EndAttackMove so that repeated calls do nothing.
    /// </summary>
    private bool isAttackMoving;
    /// <summary>
    /// Captured in Awake and restored whenever a dash or the rage spin finishes changing
    /// NetworkmoveSpeed.
    /// </summary>
    private float savedMoveSpeed;
    private Vector2 attackMovePoint;

    // rage mode
    private float rageValue;

    /// <summary>
    /// Rage runs from 0 to 100 and is reset to 0 on death and by EndRageMode.
    /// </summary>
    public float rageModeMoveSpeed = 3f;
    public float rageUpSpeed = 10f;
    public float rageUseSpeed = 20f;

    /// <summary>
    /// 0 before the spin, 1 while spinning, 2 once the spin has stopped; EndRageMode resets it to
    /// 0.
    /// </summary>
    private int rageAttackMovePhase;
    /// <summary>
    /// Sets the spacing between whirlwind spawns during spin phase 1.
    /// </summary>
    public Timer rageAttackIntervalTimer = new(0.3f);

    public Color rageUIPeacefulColor = Color.yellow;
    public Color rageUIRageColor = Color.red;

    public bool IsAttacking { get; private set; } = false;

    public bool IsRageMode { get; private set; } = false;

    public NewWeaponFireData attackFireData;
    public NewWeaponFireData whirlwindFireData;
    ProjectileBase currentSwing;

    /// <summary>
    /// Maps rage to the range 0 to 1, for example 50 becomes 0.5.
    /// </summary>
    private float RageRatio => rageValue / 100f;

    protected override void Awake()
    {
        base.Awake();
        savedMoveSpeed = moveSpeed;
    }

    protected override void Start()
    {
        base.Start();

        // Taking damage feeds the rage meter through OnHit.
        OnDamagedServerside += OnHit;
        OnDie += instance => { rageValue = 0f; };
    }

    protected override void Update()
    {
        if (!IsRageMode)
        {
            // At the default rate of 10 per second, an empty meter fills in 10 seconds.
            rageValue = Mathf.MoveTowards(rageValue, 100f, rageUpSpeed * Time.deltaTime);
            // While the unit is attacking or cannot move, rage waits at 100 and enters rage mode
            // on the first free frame.
            if (rageValue >= 100f && !IsAttacking && CanMove)
            {
                BeginRageMode();
            }
        }
        else
        {
            switch (rageAttackMovePhase)
            {
                case 1:
                    // At the default rate of 20 per second, a full meter drains in 5 seconds.
                    rageValue = Mathf.MoveTowards(rageValue, 0f, rageUseSpeed * Time.deltaTime);
                    if (rageValue <= 0f)
                    {
                        StopRageAttackMove();
                    }

                    // This still runs on the frame that StopRageAttackMove sets phase 2, so one
                    // more whirlwind may spawn on that frame.
                    if (rageAttackIntervalTimer.Update(Time.deltaTime))
                    {
                        CreateWhirlWindAttack();
                    }

                    break;
            }
        }

        if (isAttackMoving)
        {
            // The dash follows the current look position each frame and ends once it is within 1
            // unit of it.
            var dir = CurrentLookingPosition - (Vector2)transform.position;
            if (dir.magnitude < 1.0f)
            {
                EndAttackMove();
            }
            else
            {
                Move(dir.normalized);
            }
        }

        if (IsAttacking)
        {
            attackDir = (CurrentLookingPosition - (Vector2)transform.position).normalized * 3f; // range
        }

        base.Update();
    }

    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var transitions = base.SetAnimationTransition();
        transitions.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
        transitions.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));
        transitions.Add(new FSMTransitionMetadata("MOVE", "ATTACK", new FSMTransitionCriteria(() => attackAnimationTrigger.IsTriggered())));
        transitions.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => attackAnimationTrigger.IsTriggered())));
        transitions.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true));

        // Rage can start only from IDLE or MOVE, so an ATTACK in progress finishes first.
        transitions.Add(new FSMTransitionMetadata("MOVE", "RAGE", new FSMTransitionCriteria(() => IsRageMode)));
        transitions.Add(new FSMTransitionMetadata("IDLE", "RAGE", new FSMTransitionCriteria(() => IsRageMode)));

        transitions.Add(new FSMTransitionMetadata("RAGE", "RAGEATTACK", new FSMTransitionCriteria(() => true), true));
        // The spin animation exits when StopRageAttackMove sets phase 2.
        transitions.Add(new FSMTransitionMetadata("RAGEATTACK", "RAGEATTACKEND", new FSMTransitionCriteria(() => rageAttackMovePhase == 2)));

        transitions.Add(new FSMTransitionMetadata("RAGEATTACKEND", "IDLE", new FSMTransitionCriteria(() => true), true));

        return transitions;
    }

    public void StartAttackMove()
    {
        if (isAttackMoving)
        {
            return;
        }

        isAttackMoving = true;
        // Forces input-style movement and the faster dash speed until EndAttackMove restores both.
        forceMoveByInput.SetValue(true);
        NetworkmoveSpeed = attackMoveSpeed;

        attackMovePoint = CurrentLookingPosition;
    }

    public void EndAttackMove()
    {
        if (!isAttackMoving)
        {
            return;
        }

        isAttackMoving = false;
        forceMoveByInput.SetValue(false);
        NetworkmoveSpeed = savedMoveSpeed;
        Stop();
    }

    public override void CancelCurrentAction()
    {
        // EndFireAnimation must run before EndAttackAnimation, because the latter resets
        // attackPhase to None, after which the Fire check would fail and the live swing would not
        // be destroyed.
        EndRageMode();
        EndFireAnimation();
        EndAttackAnimation();
        EndAttackMove();
        base.CancelCurrentAction();
    }

    public void StartAttack()
    {
        if (!IsAttacking)
        {
            IsAttacking = true;
            attackAnimationTrigger.SetValue(true);
            // The Ready phase is what allows BeginFireAnimation to spawn the swing.
            attackPhase = EMonsterAttackPhase.Ready;
            CanMove = false;
            steeringSpeed = 0.2f;
        }
    }

    public void EndAttackAnimation()
    {
        if (IsAttacking)
        {
            IsAttacking = false;
            attackPhase = EMonsterAttackPhase.None;
            CanMove = true;
            steeringSpeed = 1f;
        }
    }

    public void BeginFireAnimation()
    {
        if (attackPhase == EMonsterAttackPhase.Ready)
        {
            attackPhase = EMonsterAttackPhase.Fire;

            // Offsets the swing origin 0.3 units along the facing direction.
            Vector3 originPos = transform.position + TopdownRigidbody.Direction * Vector3.right * 0.3f;
            if (attackFireData)
            {
                // The callback keeps the spawned swing so EndFireAnimation can destroy it early,
                // and OnAttack adds rage on each hit.
                attackFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, originPos, originPos + attackDir, 0f, (_, swing) => { currentSwing = swing; }, null, 1f, OnAttack);
            }
        }
    }

    public void EndFireAnimation()
    {
        if (attackPhase == EMonsterAttackPhase.Fire)
        {
            attackPhase = EMonsterAttackPhase.EndOfAttack;
            if (currentSwing)
            {
                currentSwing.DestroySelf(false);
                currentSwing = null;
            }
        }
    }

    public void BeginRageMode()
    {
        if (!IsRageMode)
        {
            IsRageMode = true;
            CanMove = false;
            IsAttacking = true;

            attackPhase = EMonsterAttackPhase.Ready;
            // Super armor equals a third of max HP, for example 99 for a unit with 300 MaxHp.
            TurnOnSuperArmor(MaxHp * .33f);
        }
    }

    public void EndRageMode()
    {
        if (IsRageMode)
        {
            IsRageMode = false;

            // Each case undoes only what its phase set: phase 0 still has movement locked and
            // armor on, phase 1 has the spin speed and steering, and phase 2 has already reset
            // speed and armor but left movement locked.
            switch (rageAttackMovePhase)
            {
                case 0:
                    CanMove = true;
                    TurnOffSuperArmor();
                    break;
                case 1:
                    NetworkmoveSpeed = savedMoveSpeed;
                    steeringSpeed = 1f;
                    TurnOffSuperArmor();
                    break;
                case 2:
                    CanMove = true;
                    break;
            }

            rageAttackMovePhase = 0;


            // Clearing IsAttacking turns StartRageAttackMove and StopRageAttackMove into no-ops
            // until the next BeginRageMode.
            IsAttacking = false;
            attackPhase = EMonsterAttackPhase.None;
            rageValue = 0f;
        }
    }

    public void StartRageAttackMove()
    {
        // Works only after BeginRageMode, which sets both flags.
        if (IsRageMode && IsAttacking)
        {
            rageAttackMovePhase = 1;
            CanMove = true;
            attackPhase = EMonsterAttackPhase.Fire;
            NetworkmoveSpeed = rageModeMoveSpeed;
            steeringSpeed = 0.5f;
        }
    }

    public void StopRageAttackMove()
    {
        if (IsRageMode && IsAttacking)
        {
            rageAttackMovePhase = 2;
            // 자동으로 멈추도록하기
            attackPhase = EMonsterAttackPhase.EndOfAttack;
            // IsRageMode stays true here, so rage neither refills nor restarts until EndRageMode
            // runs.
            CanMove = false;
            NetworkmoveSpeed = savedMoveSpeed;
            steeringSpeed = 1f;
            TurnOffSuperArmor();
        }
    }

    void CreateWhirlWindAttack()
    {
        // Jitters the origin by up to 0.1 units so that consecutive whirlwinds do not stack
        // exactly.
        var originPos = transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 0.1f;
        var dir = TopdownRigidbody.Direction;
        if (whirlwindFireData != null)
        {
            // Multiplying right by the facing direction aims the whirlwind 3 units horizontally to
            // the side the unit faces.
            whirlwindFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, originPos, originPos + Vector3.right * dir * 3f, TopdownActor.CenterYPos);
        }
    }

    private void OnHit(DamageInstance damage)
    {
        if (IsDead)
        {
            return;
        }

        // No rage is gained during rage mode, so spin hits cannot extend the spin.
        if (IsRageMode)
        {
            return;
        }

        rageValue += 10f;
    }

    private void OnAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (IsDead)
        {
            return;
        }

        if (IsRageMode)
        {
            return;
        }

        rageValue += 10f;
    }

    public override bool Weaved()
    {
        return true;
    }
}
