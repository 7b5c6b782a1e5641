/*
 * Runs a pooled, networked projectile whose gameplay runs only on the server and whose client side
 * handles movement and cosmetics. Each server Update refreshes an optional homing target, moves
 * the bullet through MoveModule, overlaps the attacking collider against creatures, and sends each
 * overlap to AttackOnServer. It then reacts to the first tile the move reported hitting, and ages
 * the per-target cooldowns in attackedList. Initialize is called with damage, owner, factions and
 * motion; OnSpawn and OnDespawn reset per-use state so a pooled instance can be reused.
 * DestroySelf hands destruction to DestroyModule and unregisters the bullet from its owner.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public class Bullet : ProjectileBase
{
	/// <summary>
	/// None turns off creature collision entirely. Enter checks every frame but, because
	/// attackedList entries never expire outside Stay, hits each creature once per spawn. Stay
	/// pauses checks for collisionCheckTimer after a hit and lets a creature be hit again once its
	/// attackedList timer runs out.
	/// </summary>
	public enum ECollisionTiming
	{
		None = -1,
		Enter,
		Stay
	}
	
	/// <summary>
	/// Ground finds targets with a TopdownSpatialHash collider cast; Normal uses a Physics2D
	/// overlap with contactFilter, filtered by MoveModule.ValidateCollision when a move module
	/// exists.
	/// </summary>
	public enum ECollisionDemension
	{
		Normal,
		Ground
	}

	/// <summary>
	/// Pierce has no branch of its own in Update, so the bullet keeps flying and only the tile fx
	/// and sound play.
	/// </summary>
	public enum ETileCollision
	{
		Destroy,
		Pierce,
		Bounce
	}
	
	/// <summary>
	/// Chaos passes true and Normal passes false to DamageInstance.SetCustomColor; None leaves the
	/// damage instance's colour untouched.
	/// </summary>
	public enum ECustomColorType
	{
		None,
		Chaos,
		Normal
	}

	/// <summary>
	/// Chooses whether Initialize seeds HomingTargetPos with the motion's begin or end point.
	/// Auto-detection then ranks candidates by distance to that point.
	/// </summary>
	public enum EHomingTargetType
	{
		NearEndPos,
		NearBeginPos
	}
	
	/// <summary>
	/// None still calls ApplyDamage and records the hit, but with zero damage, zero stagger and
	/// zero external force.
	/// </summary>
	public enum EDamageDealtType
	{
		Normal,
		None
	}
	
	/// <summary>
	/// Stay keeps the bullet alive after the pierce limit, but AttackOnServer rejects every further
	/// target, so it no longer damages anything.
	/// </summary>
	public enum EAfterPierceOperation
	{
		Destroy,
		Stay,
	}

	/// <summary>
	/// An entry blocks this bullet from attacking the same creature again while it stays in
	/// attackedList. Its timer only counts down, and the entry is only removed, when collosionType
	/// is Stay.
	/// </summary>
	public class Attacked
	{
		public float timer;
		public CombatBehaviour combatBehaviour;
	}
	
	public string damageId = "";
	public EDamageType DamageType { get; private set; } = EDamageType.Projectile;
	public float DamageMultiplier { get; set; } = 1f;
	public int StaggeringLevel { get; private set; } = 1;
	public float ExternalForcePower { get; private set; } = 2f;
	
	public Color customColor = Color.white;

	[Header("총알이 공격받음")]
	public bool damageApplieable = true;
	/// <summary>
	/// Pause length, in seconds, after a Stay hit before overlap checks resume
	/// (collosionOperationPhase 1 back to 0).
	/// </summary>
	private Timer collisionCheckTimer = new Timer(0.06f);

	public System.Action<Bullet> onSpawn;
	public System.Action<Bullet> onDespawn;

	/// <summary>
	/// Only its time value is used, as the starting countdown of each Attacked entry. With the
	/// default 0.25, a Stay bullet can re-hit the same creature about every 0.25 s.
	/// </summary>
	public Timer collisionStayDamageIntervalTimer = new Timer(0.25f);
	public List<Attacked> attackedList = new List<Attacked>();

	private int hitCount;
	[Header("Pierce")]
	public int pierceCreatureCount = 1;
	
	public override int HitCount => hitCount;
	public bool IsSpawned {
		get;
		private set;
	}
	
	[Header("Create")]
	public GameObject createFxPrefab;
	public StudioEventEmitter createSoundEvent;

	[Header("Combat")]
	
	[SyncVar]
	public float height;

	/// <summary>
	/// The server should assign through this setter so the change is marked dirty and reaches
	/// clients; OnStartClient reads height.
	/// </summary>
	public float Networkheight
	{
		get => height;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref height, 65536uL, null);
	}

	
	public float attackSucceededFxAngleError = 20f;

	public bool canAttackOwner;

	public EDamageFromType FromType { get; private set; }
	public float Damage { get; private set; }
	public bool IsOverrideDamageType {
		get;
		private set;
	}
	/// <summary>
	/// Bitmask of factions this bullet may damage. AddTargetFaction ORs bits in, and
	/// RemoveTargetFaction clears them: 0b0001 plus team 0b0100 gives 0b0101, and removing 0b0001
	/// leaves 0b0100.
	/// </summary>
	public long AttackableFactionLayers { get; private set; }
	protected EDamageElementalType elementalType;
	public EDamageElementalType ElementalType => elementalType;

	public ECustomColorType useCustomColorType;
	
	[SyncVar]
	public UnitAvatar Owner;

	public UnitAvatar NetworkOwner
	{
		get => Owner;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref Owner, 131072uL, null);
	}

	public bool canAttackEvenIfOwnerIsNull;
	
	[Header("CollisionType")]
	public ECollisionDemension collisionDemension;
	public ECollisionTiming collosionType;
	/// <summary>
	/// 0 means overlap checks run, 1 means paused until collisionCheckTimer fires, and 2 means the
	/// Enter pierce limit was reached, so checks stop until OnSpawn sets it back to 0.
	/// </summary>
	private int collosionOperationPhase;
	
	public EDamageDealtType damageDealtType;
	
	[Header("Tile Collision")]
	public ETileCollision tileCollision;

	public EventReference tileHitSoundEvent;
	
	/// <summary>
	/// Counts targets that were damaged or blocked; dodges and passes do not count. Reset in
	/// OnDespawn.
	/// </summary>
	private int currentPierceCreatureCount;
	public EAfterPierceOperation afterPierceOperation;
	
	[Header("TileHit")]
	public GameObject tileHitFxPrefab;
	
	[Header("Attack Succeeded Fx")]
	public EventReference attackSucceededSoundEvent;
	public GameObject attackSucceededFxPrefab;
	public float attackSucceededFxAngleOffset;
	
	[Header("Trail Particle")]
	public BulletChildParticle bulletChildParticle;
	
	[Header("Trail Renderer")]
	public TrailRenderer trailRenderer;

	[Header("Homing")]
	public bool isHomingTargetEnabled;
	public bool autoDetectHomingTarget;
	public EHomingTargetType homingTargetPositionType = EHomingTargetType.NearEndPos;
	public float homingPower = 0.5f;
	public int homingDetectLimitRange = 100;
	/// <summary>
	/// Set only by TurnOnHoming, so DestroySelf switches homing off only for bullets homed at
	/// runtime, not for homing flags set on the prefab.
	/// </summary>
	private bool isAcquiredHoming;
	private bool delayedAutoDetectTarget;
	private UnitAvatar delayedFirstTarget;

	public bool homingTargetCenterPos;

	public UnitAvatar HomingTarget {
		get;
		private set;
	}
	public Vector3 HomingTargetPos { get; set; }
	
	[Header("Modules")]
	public float speedScale = 1f;
	public bool isCollisionEnabled = true;
	public List<CombatBehaviour> ignored = new List<CombatBehaviour>();

	public BulletMoveModule MoveModule;
	public BulletDestroyModule DestroyModule;
	
	[Header("Chain Lightning")]
	public bool turnOnChainLightning;
	
	[Header("Shake")]
	public bool shakeCameraOnSpawn;
	public EShakeCameraType shakeType;
	public Vector2 shakeVelocity;
	public float shakeTime;

	[Header("충돌")]
	public Collider2D attackingCollider;
	/// <summary>
	/// Captured in Awake so OnSpawn can undo any Activate/DeactivateCollision toggles from the
	/// previous use.
	/// </summary>
	private bool defaultValue_IsCollisionEnabled;
	
	private ContactFilter2D contactFilter;
	/// <summary>
	/// Static buffers shared by every bullet and refilled each frame, so each bullet must finish
	/// reading them inside its own Update. Their lengths cap the number of hits handled: 20 move
	/// hits and 10 overlaps.
	/// </summary>
	private static RaycastHit2D[] cachedHits = new RaycastHit2D[20];
	private static TopdownRigidbody[] cachedRigidbodies = new TopdownRigidbody[10];
	private static Collider2D[] cachedColliders = new Collider2D[10];

	[Header("로컬 Y Pos 높아지지 않게")]
	public bool disableYPos = false;

	public int ownerIndex = -1;
	
	private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;

	/// <summary>
	/// When non-null, this list may be shared by several bullets; a creature already in it is not
	/// damaged by this bullet. When null, there is no cross-bullet exclusion.
	/// </summary>
	private List<CombatBehaviour> sharedTarget;

	[Header("Height")]
	public bool setHeightOnClient;

	[Header("Transparent")]
	[SyncVar]
	public bool canBeTransparentOnMultiplayer;

	public bool NetworkcanBeTransparentOnMultiplayer
	{
		get => canBeTransparentOnMultiplayer;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref canBeTransparentOnMultiplayer, 262144uL, null);
	}

	public bool isTransparentRenderMode;

	public List<CombatBehaviour> SharedTarget => sharedTarget;
	
	public static ProjectileSpawner<Bullet> Pool { get; set; } = null;
	
	public TopdownActorRenderingMetadata TopdownActor { get; private set; }
	
	/// <summary>
	/// DestroyModule is used without a null check here and throughout, so every bullet prefab needs
	/// one; MoveModule is optional.
	/// </summary>
	private void Awake ()
	{
		TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
		
		if (MoveModule)
		{
			MoveModule.Initialize(this);
		} 
		DestroyModule.Initialize(this);
		defaultValue_IsCollisionEnabled = isCollisionEnabled;
	}

	/// <summary>
	/// Unparents the trail and forgets it, so the trail object stays in the scene on its own and
	/// this bullet no longer drives it after being disabled.
	/// </summary>
	private void OnDisable()
	{
		if (trailRenderer != null)
		{
			trailRenderer.transform.SetParent(null);
			trailRenderer = null;
		}
	}

	void Start()
	{
		// Limits Normal-dimension overlaps in Update to the Topdown 1F layers.
		contactFilter = new ContactFilter2D()
		{
			useLayerMask = true,
			layerMask = CombatManager.Topdown1FLayerMask,
		};
	}

	void Update()
	{
		// Homing, collision, tile handling and cooldowns all run only on the server; clients
		// receive the results through Mirror.
		if (isServer)
		{
			if (isHomingTargetEnabled)
			{
				// Clearing a dead target lets auto-detection below choose a new one in the same
				// frame.
				if (HomingTarget && HomingTarget.IsDead)
				{
					HomingTarget = null;
				}
				
				if (!HomingTarget && autoDetectHomingTarget)
				{
					UnitAvatar foundTarget = null;
					
					foreach (var combatBehaviour in CombatManager.Instance.AllCreatures)
					{
						// 찾은 대상이 무시대상이면 무시함
						if (ignored.Contains(combatBehaviour))
						{
							continue;
						}

						var target = combatBehaviour;
						// 찾은 대상이 지금 총알을 쏜 사람이면 무시함
                        if (target == NetworkOwner)
                        {
                            continue;
                        }

                        if (target.IsDead)
                        {
                            continue;
                        }
                        
                        if (target.canBeTarget.IsFalse())
                        {
	                        continue;
                        }

                        // 적 팩션이 아니라면 무시한다.
                        if(!NetworkOwner || !CombatManager.ContainsAttackableFaction(NetworkOwner.GetHostileFactionLayers(EDamageFromType.None), target.faction))
                        {
                            continue;
                        }

						// A limit of 0 or less disables the range check.
						if (homingDetectLimitRange > 0)
						{
							if ((target.transform.position - transform.position).magnitude > homingDetectLimitRange)
							{
								continue;
							}
						}
                        
						// Keeps the candidate closest to HomingTargetPos, not to the bullet. With
						// HomingTargetPos at (10,0), a creature at (8,0) beats one at (1,0) even
						// if the bullet is at the origin.
						if (foundTarget == null)
						{
							foundTarget = target;
						}
						else
						{
							Vector2 curTargetLenVec;
							Vector2 preTargetLenVec;

							curTargetLenVec = target.transform.position - HomingTargetPos;
							preTargetLenVec = foundTarget.transform.position - HomingTargetPos;

							if (curTargetLenVec.magnitude < preTargetLenVec.magnitude)
							{
								foundTarget = target;
							}
						}
					}
					
					HomingTarget = foundTarget;
				}

				// 타겟이 감지된경우 타겟의 위치를 타겟지점으로 잡음
				if (HomingTarget)
				{
					// With homingTargetCenterPos the aim point is raised by half the actor's
					// height, for example 0.5 * 2 = 1 unit above the feet of a 2-unit-tall actor.
					if (!homingTargetCenterPos)
					{
						HomingTargetPos = (Vector2)HomingTarget.transform.position;
					}
					else
					{
						HomingTargetPos = (Vector2)HomingTarget.transform.position + 0.5f * HomingTarget.TopdownActor.size.y * Vector2.up;
					}
				}
			}

			// Move writes ray hits into cachedHits and returns how many it wrote. Without a move
			// module this stays 0, so the tile loop below does nothing.
			int cachedHitsLen = 0;
			
			// 움직임
			if (MoveModule)
			{
				cachedHitsLen = MoveModule.Move(cachedHits);
			}

			// 충돌 처리
			if (isCollisionEnabled && !DestroyModule.IsDestroyed && collosionType != ECollisionTiming.None &&
			    collosionOperationPhase == 0)
			{
				bool hited = false;
				
				if (collisionDemension == ECollisionDemension.Ground)
				{
					int hitColliderLen = TopdownSpatialHash.ColliderCastNonAlloc(attackingCollider, cachedRigidbodies);
					
					for (int i = 0; i < hitColliderLen; i++)
					{
						hited |= AttackOnServer(cachedRigidbodies[i].transform);
					}
				}
				else
				{
					var hitNum = attackingCollider.Overlap(contactFilter, cachedColliders);
					
					for (int i = 0; i < hitNum; i++)
					{
						if (!MoveModule || MoveModule.ValidateCollision(cachedColliders[i]))
						{
							hited |= AttackOnServer(cachedColliders[i].transform);
						}
					}
				}

				// hited is also true when a target only dodged, because AttackOnServer returns
				// true for dodges.
				if (hited)
				{
					if (collosionType == ECollisionTiming.Enter)
					{
						// Enter continues checking in later frames until the pierce limit is
						// reached; with an unlimited limit (0) it never reaches phase 2.
						if (pierceCreatureCount > 0 && pierceCreatureCount <= currentPierceCreatureCount)
						{
							collosionOperationPhase = 2;
						}
					}
					else
					{
						collosionOperationPhase = 1;
					}
				}
			}
			else if (collosionOperationPhase == 1)
			{
				if (collisionCheckTimer.Update(Time.deltaTime))
				{
					collosionOperationPhase = 0;
				}
			}
			
			// 바닥 충돌 처리
			for (int i = 0; i < cachedHitsLen; i++)
			{
				if (CombatManager.Instance.IsTile(cachedHits[i].transform.gameObject))
				{
					if (tileHitFxPrefab)
					{
						SpriteFx.Pool.Spawn(tileHitFxPrefab, transform.position, null).SetScale(transform.localScale);
					}
					
					if (tileCollision == ETileCollision.Destroy)
					{
						DestroySelf(false);
					}
					else if (tileCollision == ETileCollision.Bounce)
					{
						Bounce(cachedHits[i]);
					}
					
					if (!tileHitSoundEvent.IsNull)
					{
						// Sent as a ClientRpc so every client plays the tile sound at the bullet's
						// position.
						RpcPlayTileHitSound();
					}
					
					break;
				}
			}
			
			
            // Iterates backwards so RemoveAt does not skip the entry that shifts into the removed
            // slot.
            if (collosionType == ECollisionTiming.Stay)
            {
                for (int i = attackedList.Count - 1; i >= 0; i--)
                {
                    attackedList[i].timer -= Time.deltaTime;

                    if (attackedList[i].timer <= 0f)
                    {
						attackedList.RemoveAt(i);
                    }
                }
            }
		}
		
        // Runs on any client, including a host that also ran the server branch above.
        if (isClient && MoveModule)
        {
	        MoveModule.ClientMove();
        }
	}

	[ClientRpc]
	public void RpcPlayTileHitSound()
	{
		if (!tileHitSoundEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(tileHitSoundEvent, transform.position);
		}
	}
	
	/// <summary>
	/// Only spawns cosmetic pieces, since the client has no damage logic. It relies on height and
	/// canBeTransparentOnMultiplayer having been synced before this runs.
	/// </summary>
	public override void OnStartClient()
	{
		base.OnStartClient();

		SpriteFx spriteFx = null;
		
		if(createFxPrefab)
		{
			spriteFx = SpriteFx.Pool.Spawn(createFxPrefab, transform.position, null);
			spriteFx.SetScale(transform.localScale);
			spriteFx.SetBodyYPos(height);
		}
		
		// Height is applied in exactly one place: here when setHeightOnClient is set, otherwise in
		// Initialize on the server. disableYPos suppresses both.
		if (!disableYPos)
		{
			if (setHeightOnClient)
			{
				if (TryGetComponent(out TopdownRigidbody rigidbody))
				{
					rigidbody.YPosition = height;
				}
				else if (TopdownActor)
				{
					TopdownActor.body.transform.localPosition = new Vector3(0, height, 0);
				}
			}
		}


		if (createSoundEvent)
		{
			createSoundEvent.Play();
		}
		
		var bulletRenderer = GetComponent<BulletRenderer>();

        // The bullet is treated as a player's when its owner, or the owner's leader, is one of the
        // multiplayer spawner objects.
        if (bulletRenderer && canBeTransparentOnMultiplayer)
        {
	        ownerIndex = -1;
	        if (NetworkOwner)
	        {
		        var gameObj = NetworkOwner.gameObject;
		        bool found = false;

		        foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
		        {
			        if (!playerSpawner)
			        {
				        continue;
			        }

			        // 총알을 쏜 주체가 Spawner 가 완전히 일치하거나, 리더가 해당 Spawner 와 일치할 경우
			        if (gameObj == playerSpawner.gameObject || (NetworkOwner.NetworkLeader && NetworkOwner.NetworkLeader.gameObject == playerSpawner.gameObject))
			        {
				        found = true;
				        break;
			        }
		        }

		        isTransparentRenderMode = false;

		        if (found)
		        {
			        // 공격자 파티멤버 다른 클라
			        if (!NetworkOwner.isOwned)
			        {
				        ownerIndex = 0;
			        }
			        // 공격자 자신
			        else
			        {
				        ownerIndex = 1;
			        }

			        isTransparentRenderMode = true;
		        }
	        }

	        if (isTransparentRenderMode)
	        {
		        // 일단 공격자 구분이 되었으니 Transparent Render Mode 로 전환한다.
		        bulletRenderer.SetTransparentOnMultiplayer(ownerIndex);

		        if (bulletChildParticle)
		        {
			        bulletChildParticle.SetTransparentOnMultiplayer(ownerIndex);
		        }
		        
		        // The "PartyMemberFX" option defaults to 1 (on) and "MyFX" defaults to 0 (off).
		        // When the matching option is on, the shadow is hidden and the creation fx is made
		        // transparent too.
		        if (OptionsBinding.Instance && TopdownActor)
		        {
			        bool on = false;

			        switch (ownerIndex)
			        {
				        // 파티원 이펙트
				        case 0:
					        if (OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1) != 0)
					        {
						        on = true;
					        }
					        break;

				        // 나의 이펙트
				        case 1:
					        if (OptionsBinding.Instance.Options.GetInt("MyFX", 0) != 0)
					        {
						        on = true;
					        }
					        break;
			        }

			        if (on)
			        {
				        if (TopdownActor.Shadow)
				        {
					        TopdownActor.Shadow.gameObject.SetActive(false);
				        }

				        if (spriteFx)
				        {
					        spriteFx.SetTransparentOnMultiplayer(true, ownerIndex);
				        }
			        }
		        }

	        }
        }
	}

	/// <summary>
	/// Detaches the child particle, which leaves the particle to finish on its own when the bullet
	/// stops on this client.
	/// </summary>
	public override void OnStopClient()
	{
		base.OnStopClient();
		
		if (bulletChildParticle)
		{
			bulletChildParticle.Detach();
		}
	}

	/// <summary>
	/// Returns true when the target took damage, blocked, or dodged. It returns false for a
	/// transform without a Hitbox, an ignored or already-hit creature, a shared target, a pass, an
	/// absolute failure, or a guard failure.
	/// </summary>
	public bool AttackOnServer(Transform hit)
	{
        // Bullets lose their owner in DestroySelf, so this check also stops a destroyed bullet
        // from attacking unless canAttackEvenIfOwnerIsNull is set.
        if (!NetworkOwner && !canAttackEvenIfOwnerIsNull)
        {
            return false;
        }

        // 최대 피어스 횟수가 넘어가면 더이상 부딪히지 않음.
        if (pierceCreatureCount > 0 && pierceCreatureCount <= currentPierceCreatureCount)
        {
            return false;
        }

        if (DestroyModule.IsDestroyed)
        {
	        return false;
        }
        
        bool hitAnythings = false;
        bool hitAnythingsButDodged = false;
        bool hitAnythingsButIgnored = false;

		Vector2 attackDirection;

		// The default shape uses the flight direction, Point aims from the bullet to the target,
		// and any other shape sends a zero direction.
		if (MoveModule)
		{
			EShapeOfAttack shapeOfAttack = MoveModule.ShapeOfAttack;

			if (shapeOfAttack == default(EShapeOfAttack))
			{
				attackDirection = MoveModule.CurMovingDirection;
			}
			else if (shapeOfAttack == EShapeOfAttack.Point)
			{
				attackDirection = hit.position - transform.position;
			}
			else
			{
				attackDirection = Vector2.zero;
			}
		}
		else
		{
			attackDirection = hit.position - transform.position;
		}
		
		Hitbox hitbox = hit.GetComponent<Hitbox>();

        // 공격 히트박스일경우 주인찾아서 exception 검사 후 검토
        if (hitbox != null)
        {
        	var combatBehaviour = hitbox.GetCombatBehaviour(0);

	        if (combatBehaviour)
	        {
		        if (ignored.Contains(combatBehaviour))
		        {
			        return false;
		        }

		        // 총알에 의해 이미 공격받은 대상은 공격을 실패한다.
		        bool alreadyAttacked = false;

		        // Blocks repeat hits while an entry exists. Entries last for the whole spawn under
		        // Enter and for the countdown under Stay.
		        for (int i = 0; i < attackedList.Count; i++)
		        {
			        if (attackedList[i].combatBehaviour == combatBehaviour)
			        {
				        alreadyAttacked = true;
				        break;
			        }
		        }

		        if (alreadyAttacked)
		        {
			        return false;
		        }
		        
		        // 이 총알을 통해 이미 공격이 일어난 대상이면 공격을 실패한다.
		        // 대신 공격자가 공격을 유기한 것과, 역공중단은 별개로 발생해야함.
		        // 따라서 실제로 실패하는 부분만 우선 여기로 반환한다.
		        if (sharedTarget == null || !sharedTarget.Contains(combatBehaviour))
		        {
			        sharedTarget?.Add(combatBehaviour);
			        
					EDamageType damageType = EDamageType.Projectile;

					if (IsOverrideDamageType)
					{
						damageType = DamageType;
					}

					// 피해량 계산. (데미지 전달용 객체 짓고)
					float usingDamage;
					int staggeringLevel;
					float externalForcePower;
					
					if (damageDealtType == EDamageDealtType.Normal)
					{
						// Example: Damage 10, DamageMultiplier 1.5 and defaultDamageRatio 1 give
						// 15. An additionalDamagePercent of 20 below then adds 3, for 18.
						usingDamage = Damage * DamageMultiplier * defaultDamageRatio;

						staggeringLevel = StaggeringLevel;
						externalForcePower = ExternalForcePower;
					}
					else
					{
						usingDamage = 0;

						staggeringLevel = 0;
						externalForcePower = 0;
					}

					DamageInstance dmgInst = DamageInstance.GetDamage(NetworkOwner, damageId, combatBehaviour.transform.position, AttackableFactionLayers, 
						usingDamage, damageType, FromType, attackDirection, staggeringLevel, externalForcePower);

					// 부가적으로 적용되는 데미지를 계산
					dmgInst.criticalChancePercent += additionalCriticalChancePercent;
					dmgInst.criticalDamageRate += additionalCriticalDamageRate;
					dmgInst.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
					dmgInst.damage += dmgInst.damage * additionalDamagePercent / 100f;
					dmgInst.ignoreDefense += ignoreDefense;
					dmgInst.elementalType = elementalType;
					dmgInst.flag = swingId;

					if (useCustomColorType == ECustomColorType.Chaos)
					{
						dmgInst.SetCustomColor(true, customColor);
					}
					else if (useCustomColorType == ECustomColorType.Normal)
					{
						dmgInst.SetCustomColor(false, customColor);
					}

					dmgInst.damageObject = this.gameObject;

					EApplyDamageResult result = combatBehaviour.ApplyDamage(dmgInst);

		            // Fail_Absolute leaves no attackedList entry, so the same creature can be
		            // tried again on a later frame.
		            if (result != EApplyDamageResult.Fail_Absolute)
		            {
			            attackedList.Add(new Attacked() { combatBehaviour = combatBehaviour, timer = collisionStayDamageIntervalTimer.time });
		            }
					
					// Success and Fail_Block count as real hits that consume pierce, and like
					// Fail_Pass they spawn the hit effect; Fail_Dodge only makes the method return
					// true.
					if(result == EApplyDamageResult.Success || result == EApplyDamageResult.Fail_Block)
					{
						hitAnythings = true;
						hitAnythingsButIgnored = true;
					}
					else if(result == EApplyDamageResult.Fail_Pass)
					{
						hitAnythingsButIgnored = true;
					}
					else if (result == EApplyDamageResult.Fail_Dodge)
					{
						hitAnythingsButDodged = true;
					}

					// onAttack handlers and chain lightning fire only on full success, and use the
					// damage after the bonus adjustments above.
					if (result == EApplyDamageResult.Success)
					{
						CallOnAttack(combatBehaviour, dmgInst, this);

						if (turnOnChainLightning && DungeonManager.Instance)
						{
							DungeonManager.Instance.CreateChainLightning(1, damageId, dmgInst.damage, NetworkOwner, combatBehaviour as UnitAvatar, FromType);
						}
					}
				}

				if (hitAnythingsButIgnored)
				{
					// The hit effect appears midway between bullet and target, jittered within 0.3
					// units. receiverNetId is 0 when there is no owner.
					Vector3 hitBulletCreatePos = (transform.position + hit.transform.position) * 0.5f + (Vector3) Random.insideUnitCircle * 0.3f;
					float aimAngle = BratavexUtility.GetAngleFromVector(attackDirection);

					if (DungeonManager.Instance)
					{
						uint receiverNetId = 0;
						if (NetworkOwner)
						{
							receiverNetId = NetworkOwner.netId;
						}
						
						DungeonManager.Instance.BroadcastAttackBullet(receiverNetId, canBeTransparentOnMultiplayer, spawnedPrefabName, hitBulletCreatePos, aimAngle,
							(int) combatBehaviour.BodyMaterial);
					}
				}

				if (hitAnythings)
				{
					// 명중시 
					hitCount++;
					currentPierceCreatureCount++;

					// Reaching the limit here destroys the bullet immediately under Destroy;
					// Update separately moves an Enter bullet to phase 2.
					if (pierceCreatureCount > 0 && pierceCreatureCount <= currentPierceCreatureCount)
					{
						if (afterPierceOperation == EAfterPierceOperation.Destroy)
						{
							DestroySelf(false);	
						}
					}
				}
			}
		}

        return hitAnythings || hitAnythingsButDodged;
	}

	/// <summary>
	/// Resets per-use flags before onSpawn listeners run, so they see a fresh bullet.
	/// </summary>
	public override void OnSpawn()
	{
		IsSpawned = true;
		speedScale = 1f;
		isCollisionEnabled = defaultValue_IsCollisionEnabled;
		collosionOperationPhase = 0;
		collisionStayDamageIntervalTimer.SetTimer(0f);

		DestroyModule.OnSpawn();
		
		if (shakeCameraOnSpawn)
		{
			GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, shakeType, shakeVelocity, shakeTime, 1.0f);
		}

		ignored.Clear();
		
		onSpawn?.Invoke(this);
	}

	/// <summary>
	/// onDespawn runs while IsSpawned is still true and hitCount still holds the final count.
	/// </summary>
	public override void OnDespawn()
	{
		attackedList.Clear();
		DestroyModule.OnDespawn();
		
        ClearTargetFaction();

        currentPierceCreatureCount = 0;
        
		onDespawn?.Invoke(this);

		IsSpawned = false;
		hitCount = 0;
		HomingTarget = null;
		// Initialize adds handlers with +=, so clearing them here keeps a pooled bullet from
		// firing handlers left over from earlier uses.
		onAttack = null;

		// Reset to 1 because AttackOnServer multiplies the damage instance by this value.
		additionalCriticalDamageMultiplier = 1f;
	}
	
	public override void OnSpawnFinalized()
	{
		base.OnSpawnFinalized();

		if (MoveModule)
		{
			MoveModule.OnSpawnFinalized();
		}
		
		if (DestroyModule)
		{
			DestroyModule.OnSpawnFinalized();
		}
	}

	/// <returns>파괴 성공 여부</returns>
	public virtual bool ApplyDamage(Vector2 direction)
	{
		if (MoveModule)
		{
			MoveModule.OnDamageApplied(direction);
		}
		
		if (!damageApplieable)
		{
			return false;
		}

		DestroySelf(true);
		return true;
	}
	
	[AnimatorEvent]
    public void Destroy()
    {
        DestroySelf(false);
    }
    
    /// <summary>
    /// Works only on the server and only once, because of the IsDestroyed guard. It also
    /// unregisters the bullet from its owner's list, the counterpart of SetOwner.
    /// </summary>
    public override void DestroySelf(bool forceDestroy = false)
    {
	    if (!isServer)
	    {
		    return;
	    }
	    
	    if (DestroyModule.IsDestroyed)
	    {
		    return;
	    }
        
        if (isAcquiredHoming)
        {
            isAcquiredHoming = false;

            HomingTarget = null;
            isHomingTargetEnabled = false;
            autoDetectHomingTarget = false;
        }

        DestroyModule.OnDestroyRequestReceived(forceDestroy);
        
        if (NetworkOwner != null)
        {
            NetworkOwner.RemoveBulletList(this);
        }

        NetworkOwner = null;
    }
    
	public void TurnOnIgnoreAttackCycle()
	{
	}

	/// <summary>
	/// A second call while homing is on only logs a warning. A firstTarget seeds HomingTargetPos
	/// immediately; without one, Update picks a target when autoDetectTarget is true.
	/// </summary>
	public void TurnOnHoming(bool autoDetectTarget = true, UnitAvatar firstTarget = null)
    {
        if (isHomingTargetEnabled)
        {
            Debug.LogWarning("유도가 이미 켜져있는 총알입니다.");
            return;
        }

        isAcquiredHoming = true;
        isHomingTargetEnabled = true;

        autoDetectHomingTarget = autoDetectTarget;

        if (firstTarget)
        {
            HomingTarget = firstTarget;
            HomingTargetPos = (Vector2)HomingTarget.transform.position;
        }
    }
	public void CallOnAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile) {
		onAttack?.Invoke(victim, damage, projectile);
	}

	/// <summary>
	/// Arguments are held in fields until the Invoke fires, so a second delayed call before then
	/// overwrites them and both invokes use the latest values.
	/// </summary>
	public void TurnOnHoming(bool autoDetectTarget, UnitAvatar firstTarget, float delayedTurnOnTime)
    {
        delayedAutoDetectTarget = autoDetectTarget;
        delayedFirstTarget = firstTarget;

        Invoke("TurnOnDelayedHoming", delayedTurnOnTime);
    }

    public void RemoveHomingTarget()
    {
        HomingTarget = null;
    }

    /// <summary>
    /// target must be non-null, because its position is read straight away.
    /// </summary>
    public void SetHomingTarget(UnitAvatar target)
    {
        HomingTarget = target;
        HomingTargetPos = (Vector2)HomingTarget.transform.position;
    }

    public void Bounce(RaycastHit2D hit)
    {
	    if (MoveModule)
	    {
		    MoveModule.Bounce(hit);
	    }
    }
    
    /// <summary>
    /// Called on the server before the bullet is used. SyncVars are assigned through their Network
    /// setters so clients receive them; factions are ORed onto the mask cleared in OnDespawn;
    /// motion is set last, then DestroyModule is linked to MoveModule.
    /// </summary>
    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
	{
		NetworkcanBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
		Networkheight = height;
		FromType = fromType;
		StaggeringLevel = staggeringLevel;
		ExternalForcePower = externalForcePower;
		this.damageId = damageId;
		this.sharedTarget = sharedTarget;
		this.onAttack += onAttack;
		this.elementalType = elementalType;

		SetDamage(damage);

		if (!disableYPos)
		{
			if (!setHeightOnClient)
			{
				if (TryGetComponent(out TopdownRigidbody rigidbody))
				{
					rigidbody.YPosition = height;
				}
				else if (TopdownActor)
				{
					TopdownActor.body.transform.localPosition = new Vector3(0, height, 0);
				}
			}
		}
        
		SetOwner(owner);

		AddTargetFaction(targetTeam);

		if (homingTargetPositionType == EHomingTargetType.NearBeginPos)
		{
			HomingTargetPos = motionDataBegin;
		}
		else
		{
			HomingTargetPos = motionDataEnd;
		}

		SetMotionData(motionDataBegin, motionDataEnd);

		DestroyModule.SetMoveModule(MoveModule);
    }

    public void SetDamage(float damage)
    {
	    Damage = damage;
    }

    public void AddTargetFaction(long team)
    {
        AttackableFactionLayers |= team;
    }

    public void RemoveTargetFaction(long team)
    {
        AttackableFactionLayers &= ~team;
    }

    public void ClearTargetFaction()
    {
        AttackableFactionLayers = 0;
    }

    /// <summary>
    /// Registers the bullet in the owner's bullet list; DestroySelf removes it again.
    /// </summary>
    public void SetOwner(UnitAvatar owner)
    {
        NetworkOwner = owner;

        if(NetworkOwner != null)
            NetworkOwner.AddBulletList(this);
    }

    public void SetSpeedScale(float scale)
    {
        speedScale = scale;
    }

    public void SetMotionData(Vector2 begin, Vector2 end)
    {
	    if (MoveModule)
	    {
		    MoveModule.SetMotionData(begin, end);
	    }
   }

    public void AddAttackEvent(Action<CombatBehaviour, DamageInstance, ProjectileBase> ev)
    {
        onAttack += ev;
    }
    
    /// <summary>
    /// Animator events toggle collision during a bullet's life; OnSpawn restores the prefab
    /// default.
    /// </summary>
    [AnimatorEvent]
    public void ActivateCollision()
    {
	    isCollisionEnabled = true;
    }
    
    [AnimatorEvent]
    public void DeactivateCollision()
    {
	    isCollisionEnabled = false;
    }

    /// <summary>
    /// Called by name through Invoke, so renaming this method breaks delayed homing without a
    /// compile error.
    /// </summary>
    void TurnOnDelayedHoming()
    {
        TurnOnHoming(delayedAutoDetectTarget, delayedFirstTarget);
    }
}
