/*
 * Controls a flying ranged unit that telegraphs a straight-line shot and then fires it. On the
 * server, StartAttack locks movement, marks attackPhase Ready and sends RpcAttack. RpcAttack makes
 * every client play ATTACK and show a warning line, which Update keeps aimed at the current look
 * position. FireAnimation then creates the attack from fireData on the server, moves the phase to
 * EndOfAttack and broadcasts the muzzle effect. EndAttackAnimation or a cancel restores movement
 * and clears the phase. On death the drone hides its shadow and attack effect and releases its
 * break fragments.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Unit_LibraryDrone : UnitAvatar
{
	[Header("Library Drone")]
	public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

	[Header("Attack")]
	public Transform attackPoint;

	public GameObject attackFxPrefab;

	public NewWeaponFireData fireData;

	public Timer attackTimer = new Timer(2f);

	private Trigger attackAnimationTrigger = new Trigger();

	private Trigger hitFeedbackAttackFxAnimationTrigger = new Trigger();

	public bool IsAttacking { get; private set; }

	public Animator2D_Basic attackFxAnimator;

	private UI_AOEWarning_RangeAttackLine rangedAttackWarningObject;

	[Header("공격 경고")]
	public bool showAttackWarning = true;

	public float rangedAttackWarningTime = 0.5f;

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		if ((bool)fireData && (bool)attackPoint)
		{
			fireData.DrawGizmos(attackPoint.position);
		}
	}

	protected override void Start()
	{
		base.Start();
		// The effect animator mirrors the main body: it enters ATTACK when the body is in ATTACK
		// and drops back to IDLE when its own clip finishes.
		attackFxAnimator.SetTransition(new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => TopdownActor.animator.CurrentStateName == "ATTACK"), false),
			new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("ANY", "IDLE", new FSMTransitionCriteria(() => hitFeedbackAttackFxAnimationTrigger.IsTriggered()), false)
		});
	}

	public override void OnStartServer()
	{
		base.OnStartServer();
		if (isServer)
		{
			// The airborne control field is a counter, so incrementing it adds one holder instead
			// of overwriting any other.
			TopdownRigidbody.SetFlyState(true);
			TopdownRigidbody.externalForceAirborneControl++;
		}
	}

	protected override void OnRpcCancelCurrentAction()
	{
		// Cancelling also removes the warning line, so a stale telegraph does not linger after an
		// interrupted attack.
		base.OnRpcCancelCurrentAction();
		if ((bool)rangedAttackWarningObject)
		{
			rangedAttackWarningObject.Despawn();
			rangedAttackWarningObject = null;
		}
	}

	protected override void Update()
	{
		base.Update();
		if ((bool)rangedAttackWarningObject)
		{
			// Only the direction toward the look position matters: the line is always 4 units
			// long. A target at (10,0) from the drone draws to (4,0). If the two points coincide,
			// the normalized vector is zero and the line collapses.
			Vector2 warningOffset = CurrentLookingPosition - (Vector2)base.transform.position;
			warningOffset = warningOffset.normalized * 4f;
			rangedAttackWarningObject.SetFromTo(base.transform.position, (Vector2)base.transform.position + warningOffset);
		}
	}

	public override List<FSMTransitionMetadata> SetAnimationTransition()
	{
		// Death states switch between DEADAIRBORNE and DEADFALL on grounding. Hits with level
		// above 1 launch through AIRBORNE/FALL into AWAKE, while weaker hits wait in HITFEEDBACK
		// until hitStuck clears. ATTACK also exits through AWAKE.
		return new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("HITFEEDBACK", "DEADAIRBORNE", new FSMTransitionCriteria(() => IsDead), false),
			new FSMTransitionMetadata("IDLE", "DEADAIRBORNE", new FSMTransitionCriteria(() => IsDead), false),
			new FSMTransitionMetadata("DEADAIRBORNE", "DEADFALL", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("DEADFALL", "DEADAIRBORNE", new FSMTransitionCriteria(() => !TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("DEADFALL", "IDLE", new FSMTransitionCriteria(() => !IsDead), false),
			new FSMTransitionMetadata("IDLE", "HITFEEDBACK", new FSMTransitionCriteria(() => hitStuck), false),
			new FSMTransitionMetadata("HITFEEDBACK", "AIRBORNE", new FSMTransitionCriteria(() => currentHitStuckLevel > 1 && !TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("HITFEEDBACK", "FALL", new FSMTransitionCriteria(() => currentHitStuckLevel > 1 && TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("HITFEEDBACK", "IDLE", new FSMTransitionCriteria(() => !hitStuck), true),
			new FSMTransitionMetadata("AIRBORNE", "FALL", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("FALL", "AIRBORNE", new FSMTransitionCriteria(() => !TopdownRigidbody.IsGrounded), false),
			new FSMTransitionMetadata("AIRBORNE", "AWAKE", new FSMTransitionCriteria(() => !hitStuck), false),
			new FSMTransitionMetadata("FALL", "AWAKE", new FSMTransitionCriteria(() => !hitStuck), false),
			new FSMTransitionMetadata("AWAKE", "IDLE", new FSMTransitionCriteria(() => true), true),
			new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(attackAnimationTrigger.IsTriggered), false),
			new FSMTransitionMetadata("ATTACK", "AWAKE", new FSMTransitionCriteria(() => true), true)
		};
	}

	public override void CancelCurrentAction()
	{
		base.CancelCurrentAction();
		// Ending the attack here has effect only on the server, because EndAttackAnimation returns
		// early elsewhere.
		EndAttackAnimation();
	}

	public void StartAttack()
	{
		// The IsAttacking guard means a second call during an attack sends no new RPC and does not
		// reset the phase.
		if (!IsAttacking)
		{
			RpcAttack();
			IsAttacking = true;
			CanMove = false;
			attackPhase = EMonsterAttackPhase.Ready;
		}
	}

	[ClientRpc]
	public void RpcAttack()
	{
		attackAnimationTrigger.SetValue(true);
		if (showAttackWarning)
		{
			// Any earlier warning is despawned first, so repeated attacks never stack lines.
			if (rangedAttackWarningObject != null)
			{
				rangedAttackWarningObject.Despawn();
				rangedAttackWarningObject = null;
			}
			// With no CombatManager the warning is always shown; otherwise the manager decides
			// visibility for this unit.
			if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
			{
				Vector2 warningOffset = CurrentLookingPosition - (Vector2)base.transform.position;
				warningOffset = warningOffset.normalized * 4f;
				rangedAttackWarningObject = AOEWarningFactory.CreateAoe_RangeAttackLine(base.transform.position, (Vector2)base.transform.position + warningOffset, AOEWarningFactory.HostileWarningColor, rangedAttackWarningTime);
			}
		}
	}

	public void EndAttackAnimation()
	{
		// Attack state is authoritative on the server, so clients ignore this call.
		if (!isServer)
		{
			return;
		}
		if (IsAttacking)
		{
			IsAttacking = false;
			CanMove = true;
			attackPhase = EMonsterAttackPhase.None;
		}
	}

	public void FireAnimation()
	{
		if (isServer)
		{
			RpcCreateAttackFx();
			// Damage comes from RequestStandardDamage and the attack travels from attackPoint
			// toward the current look position.
			fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, attackPoint.position, CurrentLookingPosition);
			attackPhase = EMonsterAttackPhase.EndOfAttack;
		}
	}

	[ClientRpc]
	public void RpcCreateAttackFx()
	{
		if (attackFxPrefab != null)
		{
			// Four effect instances spawn at the attack point, each lifted to the actor's current
			// body height.
			for (int i = 0; i < 4; i++)
			{
				SpriteFx.Pool.Spawn(attackFxPrefab, attackPoint.position, null).SetBodyYPos(TopdownActor.YPos);
			}
		}
	}

	protected override void DieClientside()
	{
		base.DieClientside();
		TopdownActor.InactiveShadow();
		attackFxAnimator.gameObject.SetActive(false);
		if (breakFxFragments.Count <= 0)
		{
			return;
		}
		foreach (Unit_LibraryLivingStatue_Fragment breakFxFragment in breakFxFragments)
		{
			Component component = breakFxFragment;
			// Reparenting to the drone's parent detaches the fragments, so they no longer follow
			// the drone's transform once shown.
			component.transform.SetParent(base.transform.parent);
			component.gameObject.SetActive(true);
		}
	}
}
