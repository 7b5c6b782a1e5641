/*
 * A networked mini-boss with two attack patterns, a smash and a repeated jump-and-fall, both run
 * by the server and mirrored to clients through the synced `currentAnimation` value. The server
 * starts a pattern with `Smash` or `JumpAttack` only from Idle. Animator events carry the smash
 * forward, while `Update` walks the jump through Jump, Fall and FallEnd, then either jumps again
 * or returns to Idle. Each non-finisher landing leaves a lingering ellipse that deals damage on an
 * interval. On clients, the hook turns state changes into the trigger and index that the animation
 * FSM reads, and RPCs show the landing warning and effects.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Mirror;
using System.Runtime.InteropServices;

public class Unit_QTempleMB_L : UnitAvatar {
	public enum EAnimation {
		Idle,
		SmashReady,
		Smash,
		Jump,
		Fall,
		FallEnd
	}

	/// <summary>
	/// One lingering landing area on the server; `lifeTimer` counts toward
	/// `jumpAndFallAttackLifeTime.time` and `intervalTimer` toward
	/// `jumpAndFallAttackIntervalTimer.time`.
	/// </summary>
	private class JumpAndFallAttack {
		
		public Vector3 position;
		public float lifeTimer;
		public float intervalTimer;
	}
	
	/// <summary>
	/// Client record of a landing effect, kept so it can be asked to end once `endTime` passes.
	/// </summary>
	class JumpAndFallFx {
		public SpriteFxAnimation_MagicCircle animation;
		public float endTime;
	}

	[SyncVar(hook = nameof(HookAnimationChanged))]
	public EAnimation currentAnimation;

	/// <summary>
	/// Server code in this class always writes the state through this property, never the raw
	/// field, so the value replicates and `HookAnimationChanged` runs.
	/// </summary>
	public EAnimation NetworkcurrentAnimation
	{
		get => currentAnimation;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref currentAnimation, 70368744177664uL, HookAnimationChanged);
	}

	/// <summary>
	/// Set by the hook when the state becomes Smash and read by the IDLE to SMASH transition.
	/// </summary>
	public Trigger smashAnimationTrigger = new Trigger();

	[Header("Pattern : Smash")]
	public NewWeaponFireData smashFireData;
	public NewWeaponFireData smashEnhancedFireData;
	
	private ProjectileBase smashProjectile;
	
	[Header("Pattern : Jump And Fall")]
	public float jumpAndFallDamage = 0.3f;
	public float jumpUpSpeed = 20f;
	public float jumpDownSpeed = -50f;
	/// <summary>
	/// Animator input: the hook sets 1 on Jump and 2 on Fall, and client cancel resets it to 0; it
	/// stays 2 through FallEnd until the next Jump.
	/// </summary>
	public int jumpAndFallAnimationIdx;
	/// <summary>
	/// 0 while rising until `fallTimer` elapses, 1 while hovering for `fallWaitTimer` before the
	/// drop.
	/// </summary>
	private int jumpAndFallPhaseOnServer = 0; 
	public float jumpAndFallAttackAreaRadius = 1.5f;
	public float jumpAndFallAttackAreaEllipseYScale = 0.35f;
	/// <summary>
	/// Only `.time` is used here. With 1.5 and 0.35, and `intervalTimer` starting full, an area
	/// checks on its first tick and then about every 0.35 s, so it checks roughly five times before
	/// removal.
	/// </summary>
	public Timer jumpAndFallAttackLifeTime = new Timer(1.5f);
	public Timer jumpAndFallAttackIntervalTimer = new Timer(0.35f);
	[SyncVar]
	public bool jumpAndFallAttackAreaActive = false;

	public bool NetworkjumpAndFallAttackAreaActive
	{
		get => jumpAndFallAttackAreaActive;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref jumpAndFallAttackAreaActive, 140737488355328uL, null);
	}
	
	public GameObject jumpAndFallAttackFxPrefab;
		
	public NewWeaponFireData jumpFinisherAOEFireData;
	
	private ProjectileBase jumpFinisherProjectile;
	
	public GameObject jumpAndFallAttackFinishFxPrefab;

	/// <summary>
	/// Fewer than 1 is raised to 1 by `JumpAttack`, and the enhanced pattern adds one more jump.
	/// </summary>
	public int jumpAndFallJumpCount = 2;
	/// <summary>
	/// Decremented once per landing; a value of 1 or less at jump time marks the last jump.
	/// </summary>
	private int jumpAndFallJumpsLeftOnServer = 0;
	public Timer jumpAndFallRejumpDelayTimer = new Timer(0.5f);

	private bool useEnhancedPatternOnServer;
	
	private Transform jumpAndFallTarget;
	
	private readonly List<JumpAndFallAttack> serverJumpAndFallAttacks = new List<JumpAndFallAttack>();
	private readonly List<JumpAndFallFx> clientJumpAndFallFxs = new List<JumpAndFallFx>();

	/// <summary>
	/// `fallWaitTimer.time` is also the lifetime of the client warning ellipse, so the warning
	/// lasts as long as the hover.
	/// </summary>
	private Timer fallTimer = new Timer(1);
	private Timer fallWaitTimer = new Timer(1);
	
	private Vector3 jumpAndFallTargetPosition = Vector3.zero; 
	
	/// <summary>
	/// Reused hit buffer, so one area check can see at most 20 colliders.
	/// </summary>
	private Collider2D[] colliders = new Collider2D[20];

	private UI_AOEWarning currentJumpAndFallAttackWarning;
	
	/// <summary>
	/// Invoked when a pattern finishes normally or is cancelled while not Idle.
	/// </summary>
	public System.Action OnPatternEnd;

	public bool CanAttack() {
		return currentAnimation == EAnimation.Idle;
	}

	protected override void OnDrawGizmos() {
		base.OnDrawGizmos();

		if (serverJumpAndFallAttacks.Count > 0) {
			Gizmos.color = Color.yellow;
			for (int i = 0; i < serverJumpAndFallAttacks.Count; i++) {
				GizmosExtensions.DrawEllipse(serverJumpAndFallAttacks[i].position, jumpAndFallAttackAreaRadius, jumpAndFallAttackAreaEllipseYScale);
			}
		}
		else {
			Gizmos.color = Color.green;
			GizmosExtensions.DrawEllipse(transform.position, jumpAndFallAttackAreaRadius, jumpAndFallAttackAreaEllipseYScale);
		}
	}

	protected override void Update() {
		base.Update();

		if (isClient) {
			//Fx Temp Remain
			for (int i = clientJumpAndFallFxs.Count - 1; i >= 0; i--) {
				if (Time.time >= clientJumpAndFallFxs[i].endTime) {
					// The cast in `RpcCreateJumpAndFallAttackFx` can leave `animation` null, so it
					// is tested before use.
					if (clientJumpAndFallFxs[i].animation) {
						clientJumpAndFallFxs[i].animation.EndRequest = true;
					}
					clientJumpAndFallFxs.RemoveAt(i);
				}
			}
		}

		if (isServer) {
		
			//jump and fall area
			for (int i = serverJumpAndFallAttacks.Count - 1; i >= 0; i--) {
				JumpAndFallAttack attack = serverJumpAndFallAttacks[i];
				attack.lifeTimer += Time.deltaTime;
				attack.intervalTimer += Time.deltaTime;
				if (attack.intervalTimer >= jumpAndFallAttackIntervalTimer.time) {
					attack.intervalTimer = 0f;
					DoJumpAndFallAttackCheck(attack.position);
				}
				if (attack.lifeTimer >= jumpAndFallAttackLifeTime.time) {
					serverJumpAndFallAttacks.RemoveAt(i);
				}
			}
			NetworkjumpAndFallAttackAreaActive = serverJumpAndFallAttacks.Count > 0;
			
			//Pattern jump and fall
			if (currentAnimation == EAnimation.Jump) {
				if (jumpAndFallPhaseOnServer == 0) {         		
				
					// Gravity scale 0 keeps the boss rising at `jumpUpSpeed` for the whole rise
					// phase.
					TopdownRigidbody.SetGravityVelocityAndScale(jumpUpSpeed, 0.0f);

					//update jump overlap pos
					if (jumpAndFallTarget) {
						jumpAndFallTargetPosition = jumpAndFallTarget.position;
					}
				
					if (fallTimer.Update(Time.deltaTime)) {
						jumpAndFallPhaseOnServer = 1;

						// Finisher case, for example an enhanced run with a count of 2 leaves 3,
						// 2, 1 jumps, so the third jump spawns the AOE attack instead of sending
						// the warning RPC.
						if (useEnhancedPatternOnServer && jumpAndFallJumpsLeftOnServer <= 1 && jumpFinisherAOEFireData) {
							jumpFinisherAOEFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "JumpAndFall", false, this, jumpAndFallTargetPosition, jumpAndFallTargetPosition + Vector3.right, 0f, (int idx, ProjectileBase projectile) => { jumpFinisherProjectile = projectile; });
						}
						else {
							RpcFall(jumpAndFallTargetPosition);
						}

					}
				}
				else if (jumpAndFallPhaseOnServer == 1) {
					if (fallWaitTimer.Update(Time.deltaTime)) {
					    jumpAndFallPhaseOnServer = 0;
                                    
					    //move to overlap position               
					    var newPos = jumpAndFallTargetPosition;
					    // Teleports onto the frozen target point with z set to 15, then drops at
					    // `jumpDownSpeed` with full gravity until grounded.
					    newPos.z = 15f;
					    transform.position = newPos;
					                    
					    TopdownRigidbody.SetGravityVelocityAndScale(jumpDownSpeed, 1f);
					    
					    NetworkcurrentAnimation = EAnimation.Fall;
					}
				}
			}
			else if (currentAnimation == EAnimation.Fall) {
				if (TopdownRigidbody.IsGrounded) {
					Debug.Log("Stomp Attack");
					
					bool finish = useEnhancedPatternOnServer && jumpAndFallJumpsLeftOnServer <= 1 && jumpFinisherAOEFireData != null;
					
					//fx
					RpcCreateJumpAndFallAttackFx(transform.position, finish);
					
					//area
					if (!finish) {
						serverJumpAndFallAttacks.Add(new JumpAndFallAttack() {
							position = transform.position,
							lifeTimer = 0.0f,
							intervalTimer = jumpAndFallAttackIntervalTimer.time,
						});
						NetworkjumpAndFallAttackAreaActive = true;
					}
					
					jumpAndFallJumpsLeftOnServer--;
					// Resets the delay so that FallEnd waits a full `jumpAndFallRejumpDelayTimer`
					// before acting.
					jumpAndFallRejumpDelayTimer.Ratio = 0f;
					
					NetworkcurrentAnimation = EAnimation.FallEnd;
				}
			}
			else if (currentAnimation == EAnimation.FallEnd) {
				if (jumpAndFallRejumpDelayTimer.Update(Time.deltaTime)) {
							
					// Checked after the landing's decrement, so a count of 1 at landing ends the
					// pattern.
					if (jumpAndFallJumpsLeftOnServer > 0) {
						if (jumpAndFallTarget) {
							jumpAndFallTargetPosition = jumpAndFallTarget.position;
						}
						else {
							jumpAndFallTargetPosition = transform.position;
						}
								
						NetworkcurrentAnimation = EAnimation.Jump;
					}
					else {
						OnPatternEnd?.Invoke();
						NetworkcurrentAnimation = EAnimation.Idle;
						
						steeringSpeed = 1.0f;
					}
				}
			}
		}
	}

	[Server]
	private void DoJumpAndFallAttackCheck(Vector3 position) {
		   
		// The overlap circle is a coarse pass; the ellipse test then keeps colliders whose
		// transform lies within 3.125 horizontally and 3.125 * 0.35 = 1.09375 vertically. For
		// example, offset (2, 0) gives 4/9.77 < 1 and is hit, while (0, 1.2) gives 1.44/1.196 > 1
		// and is skipped.
		const float rangeX = 3.125f;
		const float rangeY = 3.125f;
		int hitCount = BratavexPhysics2D.OverlapCircle(position, rangeX, colliders, CombatManager.Topdown1FLayerMask);
	    for (int i = 0; i < hitCount; i++) {
	        Vector2 delta = (Vector2)colliders[i].transform.position - (Vector2)position;
	        float radiusX = rangeX;
	        float radiusY = rangeY * jumpAndFallAttackAreaEllipseYScale;
	        if (delta.x * delta.x / (radiusX * radiusX) + delta.y * delta.y / (radiusY * radiusY) > 1.0f ) {
	            continue;
	        }

	        if (colliders[i].TryGetComponent<Hitbox>(out var colliderHitbox) == false) {
		        continue;
	        }

	        var combatBehav = colliderHitbox.GetCombatBehaviour();
	        if (combatBehav == null) {
		        continue;
	        }
	        
	        // Each hit deals `RequestStandardDamage()` scaled by `jumpAndFallDamage`, 0.3 by
	        // default.
	        DamageInstance dmg = DamageInstance.GetDamage(this, "JumpAndFall", combatBehav.transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * jumpAndFallDamage, EDamageType.Projectile, EDamageFromType.DirectAttack);

	        combatBehav.ApplyDamage(dmg);
	    }
	}

	/// <summary>
	/// Rejumping depends on the hook setting the index back to 1, since it stays 2 after the
	/// JUMP_DOWN transition.
	/// </summary>
	public override List<FSMTransitionMetadata> SetAnimationTransition() {
		var transitions = base.SetAnimationTransition();
		
		//IDLE => SMASH
		transitions.Add(new FSMTransitionMetadata("IDLE", "SMASH", new FSMTransitionCriteria(smashAnimationTrigger.IsTriggered), false));
		
		//SMASH => IDLE
		transitions.Add(new FSMTransitionMetadata("SMASH", "IDLE", new FSMTransitionCriteria(() => true), true));
		
		//IDLE => JUMP_UP
		transitions.Add(new FSMTransitionMetadata("IDLE", "JUMP_UP", new FSMTransitionCriteria(() => jumpAndFallAnimationIdx == 1), false));
		
		//JUMP_UP => JUMP_DOWN
		transitions.Add(new FSMTransitionMetadata("JUMP_UP", "JUMP_DOWN", new FSMTransitionCriteria(() => jumpAndFallAnimationIdx == 2), false));
		
		//JUMP_DOWN => LANDING
		transitions.Add(new FSMTransitionMetadata("JUMP_DOWN", "LANDING", new FSMTransitionCriteria(() => TopdownRigidbody.IsGrounded), false));

		//LANDING => JUMP_UP
		transitions.Add(new FSMTransitionMetadata("LANDING", "JUMP_UP", new FSMTransitionCriteria(() => jumpAndFallAnimationIdx == 1), false));
		
		//LANDING => IDLE
		transitions.Add(new FSMTransitionMetadata("LANDING", "IDLE", new FSMTransitionCriteria(() => true), true));
		return transitions;
	}

	/// <summary>
	/// `OnPatternEnd` is tested before the state is reset, so it fires only when a pattern was
	/// actually running.
	/// </summary>
	public override void CancelCurrentAction() {
		base.CancelCurrentAction();

		if (currentAnimation != EAnimation.Idle) {
			OnPatternEnd?.Invoke();
		}
		
		// Restores normal gravity, because the rise phase set the scale to 0.
		if (currentAnimation == EAnimation.Jump) {
			//restore falling gravity
			TopdownRigidbody.SetGravityVelocityAndScale(jumpDownSpeed, 1f);
			
			jumpAndFallPhaseOnServer = 0;
		}

		if (currentAnimation is EAnimation.Jump or EAnimation.Fall) {
			if (jumpFinisherProjectile) {
				jumpFinisherProjectile.DestroySelf(true);
				jumpFinisherProjectile = null;
			}
		}

		if (currentAnimation == EAnimation.SmashReady) {
			if (smashProjectile) {
				smashProjectile.DestroySelf(true);
				smashProjectile = null;
			}
		}					
		
		// Always returns to Idle, restores steering, and drops every lingering area and remaining
		// jump.
		NetworkcurrentAnimation = EAnimation.Idle;
		steeringSpeed = 1.0f;
		
		serverJumpAndFallAttacks.Clear();
		jumpAndFallJumpsLeftOnServer = 0;
		NetworkjumpAndFallAttackAreaActive = false;
	}

	/// <summary>
	/// Client-side cleanup: clears the animator inputs, ends every tracked effect and removes any
	/// warning.
	/// </summary>
	protected override void OnRpcCancelCurrentAction() {
		base.OnRpcCancelCurrentAction();

		jumpAndFallAnimationIdx = 0;
		smashAnimationTrigger.SetValue(false);

		for (int i = 0; i < clientJumpAndFallFxs.Count; i++) {
			if (clientJumpAndFallFxs[i].animation) {
				clientJumpAndFallFxs[i].animation.EndRequest = true;
			}
		}
		clientJumpAndFallFxs.Clear();
		
		if (currentJumpAndFallAttackWarning) {
			currentJumpAndFallAttackWarning.Despawn();
			currentJumpAndFallAttackWarning = null;
		}
	}

	protected override void DieClientside() {
		base.DieClientside();
		
		SpriteFx.Pool.Spawn(dieFxPrefab, transform.position).SetBodyYPos(TopdownActor.CenterYPos);
		
		TopdownActor.InactiveShadow();
		TopdownActor.bodyRenderer.gameObject.SetActive(false);
	}

	/// <summary>
	/// Destroys both tracked projectiles so that no attack outlives the boss.
	/// </summary>
	public override void Die(int hitLevel, DamageInstance diedFrom) {
		base.Die(hitLevel, diedFrom);

		if (smashProjectile) {
			smashProjectile.DestroySelf(true);
			smashProjectile = null;
		}

		if (jumpFinisherProjectile) {
			jumpFinisherProjectile.DestroySelf(true);
			jumpFinisherProjectile = null;
		}
	}

	[Server]
	public void Smash() {
		Smash(HasEnhancedMiniBossBonus);
	}

	[Server]
	public void Smash(bool useEnhancedPattern) {
		// Ignored unless Idle, so a pattern can't restart mid-pattern.
		if (currentAnimation != EAnimation.Idle) {
			return;
		}
		useEnhancedPatternOnServer = useEnhancedPattern;
		NetworkcurrentAnimation = EAnimation.Smash;
		
		// Steering is held at 0 during the pattern and set back to 1 when it ends or is cancelled.
		steeringSpeed = 0f;
	}

	[AnimatorEvent]
	public void CreateSmashAttack() {
	
		if(isServer) {
			
			// The attack line runs 2 units from the boss toward the look position; a zero
			// direction normalizes to zero, so both points would coincide.
			Vector2 smashDir = CurrentLookingPosition - (Vector2)transform.transform.position;
			// Falls back to the normal data when the enhanced data is not assigned.
			NewWeaponFireData fireData = (useEnhancedPatternOnServer && smashEnhancedFireData) ? smashEnhancedFireData : smashFireData;
			fireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "Smash", false, this, transform.position, transform.position + (Vector3)smashDir.normalized * 2f, 0.0f, (int idx, ProjectileBase projectile) => { smashProjectile = projectile; });
		}
	}
	
	[AnimatorEvent]
	public void CreateSmashReady() {

		if (isServer) {
			// Leaving Smash through the hook's final branch also clears `smashAnimationTrigger`.
			NetworkcurrentAnimation = EAnimation.SmashReady;
		}
	}
	
	[AnimatorEvent]
	public void EndSmashAttack() {

		if (isServer) {		
			OnPatternEnd?.Invoke();
			NetworkcurrentAnimation = EAnimation.Idle;
			
			steeringSpeed = 1.0f;
		}
	}
	
	[Server]
	public void JumpAttack(Transform target) {
		JumpAttack(target, HasEnhancedMiniBossBonus);
	}

	[Server]
	public void JumpAttack(Transform target, bool useEnhancedPattern) {
	    if (currentAnimation != EAnimation.Idle) {
			return;
		}

		useEnhancedPatternOnServer = useEnhancedPattern;
		jumpAndFallTarget = target;
		if (jumpAndFallTarget) {
			jumpAndFallTargetPosition = target.position;
		}
		else {
			jumpAndFallTargetPosition = transform.position;
		}
					
		
		// For example, count 2 gives 2 jumps, or 3 when enhanced, and count 0 gives 1 or 2.
		jumpAndFallJumpsLeftOnServer = Mathf.Max(1, jumpAndFallJumpCount) + (useEnhancedPattern ? 1 : 0);
		
		NetworkcurrentAnimation = EAnimation.Jump;
		
		steeringSpeed = 0f;
	}

	[ClientRpc]
	private void RpcFall(Vector2 position) {

		if (isClient) {
			// The warning is shown when no `CombatManager` exists or when it reports warnings
			// visible for this boss.
			if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this) == true) {
				
				// Only one warning is kept; a new fall replaces the old one.
				if (currentJumpAndFallAttackWarning) {
					currentJumpAndFallAttackWarning.Despawn();
					currentJumpAndFallAttackWarning = null;
				}


				currentJumpAndFallAttackWarning = AOEWarningFactory.CreateAoe_Ellipse(transform.position, position, AOEWarningFactory.HostileWarningColor, jumpAndFallAttackAreaRadius, fallWaitTimer.time);
				if (currentJumpAndFallAttackWarning is UI_AOEWarning_Ellipse ell) {
					ell.SetCustomMode("QTEMPLE_MB_L");
				}
			}
		}
	}

	[ClientRpc]
	public void RpcCreateJumpAndFallAttackFx(Vector3 position, bool isFinish) {
		// A finish landing uses the finish prefab when one is assigned, and the normal prefab
		// otherwise.
		GameObject fxPrefab = (isFinish && jumpAndFallAttackFinishFxPrefab) ? jumpAndFallAttackFinishFxPrefab : jumpAndFallAttackFxPrefab;
		if (fxPrefab) {
			SpriteFx fx = SpriteFx.Pool.Spawn(fxPrefab, position + Vector3.down * 0.001f);
			// The end time matches the server area's lifetime so the effect fades along with the
			// damage zone.
			clientJumpAndFallFxs.Add(new JumpAndFallFx() {
				animation = fx.overrideAnimationTransition as SpriteFxAnimation_MagicCircle,
				endTime = Time.time + jumpAndFallAttackLifeTime.time
			});
		}

		// The camera shakes on every landing, even when no prefab is set.
		GameCamera.Instance.targetTracker.CreateCameraShaking(position, EShakeCameraType.Impact, Vector2.up * 0.3f, 0.5f, 1f);
	}

	/// <summary>
	/// Idle leaves the trigger and index unchanged, while SmashReady and FallEnd clear the smash
	/// trigger.
	/// </summary>
	private void HookAnimationChanged(EAnimation oldValue, EAnimation newValue) {
		if (newValue == EAnimation.Smash) {
			smashAnimationTrigger.SetValue(true);
		}
		else if (newValue == EAnimation.Jump) {
			jumpAndFallAnimationIdx = 1;
		}
		else if (newValue == EAnimation.Fall) {
			jumpAndFallAnimationIdx = 2;
		}
		else if (newValue == EAnimation.Idle) {
			//nothing to do
		}
		else {
			smashAnimationTrigger.SetValue(false);
		}
	}
}
