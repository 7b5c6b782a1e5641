/*
 * Runs a large melee enemy with two server-driven attacks: a delayed melee swing, and a stomp that
 * explodes both at the unit and at a target's position. Three SyncVars carry the server's state to
 * clients: currentAction, attackAnimationState and attackDir. The animator's transition table
 * reads the first two to choose states on every instance. MeleeAttack and HandStomp start an
 * attack only while currentAction is None, and EndAttackAnimation returns it there. The methods
 * ending in _Animation send client RPCs to show warnings, and on the server they deal the damage.
 * Update also steps a chain of hand-stomp bullets while IsHandStompFiring is set.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_HugeSkeleton : UnitAvatar
{
	/// <summary>
	/// Ready is the wind-up phase. The server switches to Fire when the melee delay elapses or the
	/// stomp fires.
	/// </summary>
	public enum EAttackAnimationState
	{
		Ready,
		Fire
	}

	/// <summary>
	/// None is the only value in which MeleeAttack or HandStomp accepts a new attack.
	/// </summary>
	public enum ECurrentAction
	{
		None,
		Melee,
		HandStomp
	}

	[Header("Huge Skeleton")]
	[SyncVar]
	public ECurrentAction currentAction;

	/// <summary>
	/// Writing through this property, not the field, marks the SyncVar dirty so Mirror sends the
	/// value to clients.
	/// </summary>
	public ECurrentAction NetworkcurrentAction
	{
		get => currentAction;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref currentAction, 70368744177664uL, null);
	}

	[SyncVar]
	public EAttackAnimationState attackAnimationState;

	public EAttackAnimationState NetworkattackAnimationState
	{
		get => attackAnimationState;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref attackAnimationState, 140737488355328uL, null);
	}

	/// <summary>
	/// Unit vector from the body toward CurrentLookingPosition, rewritten by the server every
	/// frame. Clients rotate the warnings with it, and the melee attack aims along it.
	/// </summary>
	[SyncVar]
	public Vector2 attackDir = Vector2.zero;

	public Vector2 NetworkattackDir
	{
		get => attackDir;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref attackDir, 281474976710656uL, null);
	}

	public Animator2D_SpriteRenderer glowBodyAnimator;

	public WeaponShoulder shoulder;

	public Transform attackPoint;

	public GameObject dieExplosionFxPrefab;

	public List<Unit_LibraryLivingStatue_Fragment> boneFragments = new List<Unit_LibraryLivingStatue_Fragment>();

	[Header("Melee")]
	public NewWeaponFireData meleeFireData;

	/// <summary>
	/// Melee wind-up length; its time also sets how long the melee warning lasts.
	/// </summary>
	public Timer meleeAttackDelayTimer = new Timer(2.5f);

	private UI_AOEWarning_MeleeAttackLine meleeWarningInstance;

	[Header("Hand Stomp")]
	public NewWeaponFireData handStompFireData;

	public float handStompWarningTime = 0.7f;

	public Timer handStompFireTimer = new Timer(0.3f);

	public Transform handStompPoint;

	public GameObject handStompPrefab;

	[Header("Remote Stomp")]
	public GameObject remoteStompExplosionPrefab;

	/// <summary>
	/// Used both for the warning rectangles and for the explosions' area, so the warned area
	/// matches the hit area.
	/// </summary>
	public Vector2 remoteStompSize = new Vector2(4f, 3f);

	/// <summary>
	/// Target position captured on the server when the warning is made, so the explosion lands
	/// where the warning was shown even if the target has since moved.
	/// </summary>
	private Vector2 remoteStompPosition = Vector2.zero;

	/// <summary>
	/// Number of steps in the bullet chain; a step that lands inside a tile ends the chain early.
	/// </summary>
	public int handStompCount = 7;

	public bool IsHandStompFiring { get; private set; }

	private UnitAvatar handStompTarget;

	/// <summary>
	/// Heading of the next chain step, in degrees.
	/// </summary>
	private float lastHandStompAngle;

	private int handStompCounter;

	private Vector3 lastHandStompPosition = Vector3.zero;

	private UI_AOEWarning_RangeAttackLine handStompWarning;

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		if ((bool)meleeFireData && (bool)attackPoint)
		{
			meleeFireData.DrawGizmos(attackPoint.position);
		}
	}

	protected override void Start()
	{
		base.Start();
		if (glowBodyAnimator != null)
		{
			glowBodyAnimator.SetTransition(SetAnimationTransition());
		}
	}

	protected override void Update()
	{
		base.Update();
		if ((bool)shoulder)
		{
			float angle = BratavexUtility.GetAngle(CurrentLookingPosition, base.transform.position);
			shoulder.transform.eulerAngles = new Vector3(0f, 0f, angle);
		}
		if ((bool)meleeWarningInstance)
		{
			meleeWarningInstance.SetAngle(BratavexUtility.GetAngleFromVector(attackDir));
		}
		if ((bool)handStompWarning)
		{
			handStompWarning.SetFromTo(base.transform.position, base.transform.position + (Vector3)attackDir * 4f);
		}
		// Everything below runs only on the server. Clients stop after updating the shoulder and
		// warnings.
		if (!base.isServer)
		{
			return;
		}
		NetworkattackDir = (CurrentLookingPosition - (Vector2)base.transform.position).normalized;
		if (currentAction == ECurrentAction.Melee && attackAnimationState == EAttackAnimationState.Ready)
		{
			// In the last quarter of the wind-up, steeringSpeed drops to 0. With the default 2.5 s
			// delay, that is after 1.875 s.
			if (meleeAttackDelayTimer.Ratio > 0.75f)
			{
				LockSteeringSpeed();
			}
			// Fire lets the animator pass from MELEE_READY to MELEE.
			if (meleeAttackDelayTimer.Update(Time.deltaTime))
			{
				NetworkattackAnimationState = EAttackAnimationState.Fire;
				lookAtAimedDir = true;
			}
		}
		// Each 0.3 s tick runs one chain step. It spawns a bullet at the current point, turns the
		// heading at most 15 degrees toward a living target, then advances 1.5 units. Example:
		// heading 0, target at 90 degrees gives heading 15, and the next point lies 1.5 units
		// along 15 degrees.
		if (IsHandStompFiring && handStompFireTimer.Update(Time.deltaTime))
		{
			bool hasTarget = handStompTarget != null && !handStompTarget.IsDead;
			if (handStompCounter < handStompCount)
			{
				Vector3 position = lastHandStompPosition;
				Bullet.Pool.Spawn(handStompPrefab, position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 0f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, position, position);
				if (hasTarget)
				{
					float angle = BratavexUtility.GetAngle(handStompTarget.transform.position, lastHandStompPosition);
					lastHandStompAngle = Mathf.MoveTowardsAngle(lastHandStompAngle, angle, 15f);
				}
				Vector2 stepDir = BratavexUtility.GetVector2FromAngle(lastHandStompAngle);
				lastHandStompPosition += (Vector3)stepDir * 1.5f;
			}
			// Forcing the counter to 999 makes the increment below exceed handStompCount, so the
			// chain ends on this tick.
			if ((bool)Physics2D.OverlapPoint(lastHandStompPosition, CombatManager.TileLayerMask))
			{
				handStompCounter = 999;
			}
			handStompCounter++;
			if (handStompCounter >= handStompCount)
			{
				IsHandStompFiring = false;
				// Reset so the next chain starts from its first step.
				handStompCounter = 0;
			}
		}
	}

	/// <summary>
	/// The exits from IDLE test both synced fields, so clients enter the same attack state as the
	/// server. MELEE and HANDSTOMP fall back to IDLE when their animation ends.
	/// </summary>
	public override List<FSMTransitionMetadata> SetAnimationTransition()
	{
		List<FSMTransitionMetadata> list = base.SetAnimationTransition();
		list.Add(new FSMTransitionMetadata("IDLE", "MELEE_READY", new FSMTransitionCriteria(() => currentAction == ECurrentAction.Melee && attackAnimationState == EAttackAnimationState.Ready)));
		list.Add(new FSMTransitionMetadata("MELEE_READY", "MELEE", new FSMTransitionCriteria(() => attackAnimationState == EAttackAnimationState.Fire)));
		list.Add(new FSMTransitionMetadata("MELEE", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true));
		list.Add(new FSMTransitionMetadata("IDLE", "HANDSTOMP", new FSMTransitionCriteria(() => currentAction == ECurrentAction.HandStomp && attackAnimationState == EAttackAnimationState.Ready)));
		list.Add(new FSMTransitionMetadata("HANDSTOMP", "IDLE", new FSMTransitionCriteria(() => true), activateOnEnd: true));
		return list;
	}

	/// <summary>
	/// Server reset: it also stops any running stomp chain and forgets the target.
	/// </summary>
	public override void CancelCurrentAction()
	{
		base.CancelCurrentAction();
		EndAttackAnimation();
		IsHandStompFiring = false;
		handStompTarget = null;
	}

	/// <summary>
	/// Client side of a cancel: removes the warnings and puts the glow overlay back in its entry
	/// state so it leaves any attack pose.
	/// </summary>
	protected override void OnRpcCancelCurrentAction()
	{
		base.OnRpcCancelCurrentAction();
		RemoveAttackWarning();
		if ((bool)glowBodyAnimator)
		{
			glowBodyAnimator.SetEntryState();
		}
	}

	public override void Die(int hitLevel, DamageInstance diedFrom)
	{
		base.Die(hitLevel, diedFrom);
		IsHandStompFiring = false;
	}

	/// <summary>
	/// Hides the body and shadow, then moves each bone fragment under the unit's parent before
	/// activating it, so the fragments are no longer children of this unit's transform.
	/// </summary>
	protected override void DieClientside()
	{
		base.DieClientside();
		SpriteFx.Pool.Spawn(dieExplosionFxPrefab, base.transform.position).SetBodyYPos(0.65f);
		TopdownActor.InactiveShadow();
		TopdownActor.bodyRenderer.gameObject.SetActive(value: false);
		if (boneFragments.Count <= 0)
		{
			return;
		}
		foreach (Unit_LibraryLivingStatue_Fragment boneFragment in boneFragments)
		{
			Component fragmentComponent = boneFragment;
			fragmentComponent.transform.SetParent(base.transform.parent);
			fragmentComponent.gameObject.SetActive(value: true);
		}
	}

	/// <summary>
	/// Nulling the references stops Update from steering warnings that are already despawned.
	/// </summary>
	private void RemoveAttackWarning()
	{
		if (meleeWarningInstance != null)
		{
			meleeWarningInstance.Despawn();
			meleeWarningInstance = null;
		}
		if (handStompWarning != null)
		{
			handStompWarning.Despawn();
			handStompWarning = null;
		}
	}

	/// <summary>
	/// Server only. Returning to None and Ready is what MeleeAttack and HandStomp require before
	/// they start again. Aiming and full steering are restored too.
	/// </summary>
	public void EndAttackAnimation()
	{
		if (!base.isServer)
		{
			return;
		}
		NetworkcurrentAction = ECurrentAction.None;
		NetworkattackAnimationState = EAttackAnimationState.Ready;
		lookAtAimedDir = true;
		steeringSpeed = 1f;
	}

	public void LockSteeringSpeed()
	{
		if (base.isServer)
		{
			steeringSpeed = 0f;
		}
	}

	/// <summary>
	/// Restarts the wind-up timer at zero and turns off lookAtAimedDir until the delay completes.
	/// </summary>
	public void MeleeAttack()
	{
		if (base.isServer && currentAction == ECurrentAction.None)
		{
			NetworkcurrentAction = ECurrentAction.Melee;
			NetworkattackAnimationState = EAttackAnimationState.Ready;
			meleeAttackDelayTimer.Ratio = 0f;
			lookAtAimedDir = false;
			steeringSpeed = 1f;
			NetworkattackDir = (CurrentLookingPosition - (Vector2)base.transform.position).normalized;
		}
	}

	/// <summary>
	/// Camera shake plays on every instance. Only the server removes warnings and creates the
	/// damage, from attackPoint toward attackPoint + attackDir.
	/// </summary>
	public void MeleeAttack_Animation()
	{
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Continous, Vector3.up * 0.0625f);
		if (base.isServer)
		{
			RemoveAttackWarning();
			meleeFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", true, this, attackPoint.position, attackPoint.position + (Vector3)attackDir, 0.75f);
		}
	}

	/// <summary>
	/// Only the server sends the RPC, so each client builds its warning from that one call.
	/// </summary>
	public void CreateMeleeAttackWarning_Animation()
	{
		if (base.isServer)
		{
			RpcCreateMeleeAttackWarning();
		}
	}

	/// <summary>
	/// The box takes the projectile size at the current attack angle. Timing uses the full delay
	/// and a fifth of it (2.5 and 0.5 with the default timer). Without a CombatManager the warning
	/// is always shown.
	/// </summary>
	[ClientRpc]
	private void RpcCreateMeleeAttackWarning()
	{
		RemoveAttackWarning();
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			Vector2 boxSize = new Vector2(0f, 0f);
			float angleFromVector = BratavexUtility.GetAngleFromVector(attackDir);
			Vector2 projectileSize = meleeFireData.GetProjectileSize(angleFromVector);
			boxSize.x += projectileSize.x;
			boxSize.y += projectileSize.y;
			meleeWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(base.transform.position, boxSize, angleFromVector, meleeAttackDelayTimer.time, meleeAttackDelayTimer.time * 0.2f, AOEWarningFactory.HostileWarningColor);
		}
	}

	/// <summary>
	/// Only records the target and action; the warning and explosions follow from the HANDSTOMP
	/// animation's methods.
	/// </summary>
	public void HandStomp(UnitAvatar target)
	{
		if (base.isServer && currentAction == ECurrentAction.None)
		{
			NetworkcurrentAction = ECurrentAction.HandStomp;
			NetworkattackAnimationState = EAttackAnimationState.Ready;
			handStompTarget = target;
		}
	}

	/// <summary>
	/// remoteStompPosition exists only on the server, so both positions travel in the RPC for
	/// clients to draw.
	/// </summary>
	public void CreateHandStompWarning_Animation()
	{
		if (base.isServer)
		{
			remoteStompPosition = handStompTarget.transform.position;
			RpcCreateHandStompWarning(base.transform.position, remoteStompPosition);
		}
	}

	/// <summary>
	/// Draws two equal rectangles, one on the unit and one on the captured target position.
	/// </summary>
	[ClientRpc]
	private void RpcCreateHandStompWarning(Vector2 myPosition, Vector2 position)
	{
		RemoveAttackWarning();
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Rectangle(myPosition, myPosition, AOEWarningFactory.HostileWarningColor, remoteStompSize, handStompWarningTime);
			AOEWarningFactory.CreateAoe_Rectangle(position, position, AOEWarningFactory.HostileWarningColor, remoteStompSize, handStompWarningTime);
		}
	}

	/// <summary>
	/// Shake plays everywhere. The server spawns both explosions and sets Fire.
	/// </summary>
	public void FireHandStompAttack_Animation()
	{
		GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f);
		if (!base.isServer)
		{
			return;
		}
		CreateStompExplosion(base.transform.position);
		CreateStompExplosion(remoteStompPosition);
		handStompFireData.CreateSwingFx(true, base.transform, base.transform.position, Vector3.zero, 1f, -1, 0f);
		NetworkattackAnimationState = EAttackAnimationState.Fire;
	}

	/// <summary>
	/// Owner, faction, damage and size are set before NetworkServer.Spawn so the values are in
	/// place when the object is spawned.
	/// </summary>
	private void CreateStompExplosion(Vector2 position)
	{
		GameObject explosion = UnityEngine.Object.Instantiate(remoteStompExplosionPrefab, position, Quaternion.identity);
		WideAreaExplosion component = explosion.GetComponent<WideAreaExplosion>();
		component.Networkowner = this;
		component.attackFaction = GetHostileFactionLayers(EDamageFromType.DirectAttack);
		component.damage = RequestStandardDamage();
		component.Networksize = remoteStompSize;
		NetworkServer.Spawn(explosion);
	}
}
