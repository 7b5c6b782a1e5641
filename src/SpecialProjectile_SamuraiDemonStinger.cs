/*
 * Drives a pooled, networked stinger projectile that curves through the world and damages what it
 * touches. Initialize places it at the motion start and sets a start and end heading from the
 * motion vector. On the server, each frame turns the heading toward the end heading, moves the
 * projectile, checks overlaps on a timer and damages hit units, then tells clients through RPCs to
 * play hit, spawn and despawn effects. On clients, the sprite is rotated from the synced angle and
 * trail effects are spawned. An optional list, shared with other projectiles, keeps a unit from
 * being damaged twice.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public class SpecialProjectile_SamuraiDemonStinger : ProjectileBase
{
	[Header("Main Elements")]
	public string damageId = "";

	/// <summary>
	/// Counts successful hits since the last despawn; exposed through HitCount.
	/// </summary>
	private int hitCount;

	public float damage;

	public bool canBeTransparentOnMultiplayer;

	[SyncVar]
	public UnitAvatar owner;

	/// <summary>
	/// The Mirror setter marks this SyncVar dirty so it is sent to clients; the field itself is
	/// assigned directly elsewhere.
	/// </summary>
	public UnitAvatar Networkowner
	{
		get => owner;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
	}

	public long targetTeam;

	public EDamageFromType fromType;

	public Vector3 motionDataBegin = Vector3.zero;

	public Vector3 motionDataEnd = Vector3.zero;

	public float height;

	public int staggeringLevel = 1;

	public float externalForcePower = 2f;

	[SyncVar]
	public int usedMP;

	public int NetworkusedMP
	{
		get => usedMP;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
	}

	[SyncVar]
	public float rangeBonus;

	public float NetworkrangeBonus
	{
		get => rangeBonus;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
	}

	public EDamageElementalType elementalType;

	private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

	private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;

	/// <summary>
	/// May be shared with other projectiles, so a unit listed here is skipped by all of them; when
	/// null, a unit can be hit again on every attack check.
	/// </summary>
	private List<CombatBehaviour> sharedTarget;

	/// <summary>
	/// Static scratch buffer shared by all instances, so one overlap check sees at most ten
	/// colliders.
	/// </summary>
	private static Collider2D[] cachedColliders = new Collider2D[10];

	public Collider2D attackingCollider;

	[Header("Attack")]
	public Timer attackCheckTimer = new Timer(0.05f);

	private ContactFilter2D contactFilter;

	public float moveSpeed = 10f;

	[Header("Move")]
	public float startMoveAngle;

	public float endMoveAngle;

	[Header("Direction")]
	public float ChangeDirectionSpeed = 2f;

	/// <summary>
	/// Heading in degrees times 100, stored as an int; for example 37.256° becomes 3725 and clients
	/// read it back as 37.25°.
	/// </summary>
	[SyncVar]
	public int moveAngleClientSide;

	private Vector2 moveDirection = Vector2.zero;

	private Vector2 targetMoveDirection = Vector2.zero;

	[Header("Destroy")]
	public Timer destroyTimer = new Timer(4f);

	private bool isDestroyed;

	[Header("Fx & Sound")]
	public GameObject spawnFxPrefab;

	public GameObject destroyFxPrefab;

	public GameObject hitFxPrefab;

	public GameObject trailFxPrefab;

	public float trailFxRandomOffset = 0.5f;

	public Timer trailFxTimer = new Timer(0.1f);

	public EventReference attackSucceededSoundEvent;

	public override int HitCount => hitCount;

	/// <summary>
	/// Shows the start heading in the editor, four units long, relative to the current z rotation.
	/// </summary>
	private void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		Gizmos.DrawLine(base.transform.position, base.transform.position + BratavexUtility.GetVector3FromAngle(base.transform.eulerAngles.z + startMoveAngle) * 4f);
	}

	private void Start()
	{
		contactFilter = new ContactFilter2D
		{
			useLayerMask = true,
			layerMask = CombatManager.Topdown1FLayerMask
		};
	}

	private void Update()
	{
		if (base.isServer)
		{
			OnUpdateServer();
		}
		if (base.isClient)
		{
			OnUpdateClient();
		}
	}

	protected virtual void OnUpdateServer()
	{
		// The vector is interpolated directly, not rotated, so its length falls below one partway
		// through a turn and the projectile slows. At a speed of 2, a 90° turn, about 1.414 units
		// apart, takes about 0.71 s.
		moveDirection = Vector2.MoveTowards(moveDirection, targetMoveDirection, Time.deltaTime * ChangeDirectionSpeed);
		moveAngleClientSide = (int)(BratavexUtility.GetAngleFromVector(moveDirection) * 100f);
		base.transform.position += (Vector3)(moveDirection * moveSpeed * Time.deltaTime);
		// When the lifetime ends, clients get the destroy effect before the object is despawned.
		if (destroyTimer.Update(Time.deltaTime))
		{
			isDestroyed = true;
			RpcCreateDestroyFx(base.transform.position);
			DestroySelf(forceDestroy: false);
		}
		// Attacks run only every attackCheckTimer interval, not every frame, and stop once the
		// projectile is flagged destroyed.
		if (isDestroyed || owner == null || attackingCollider == null || !attackCheckTimer.Update(Time.deltaTime))
		{
			return;
		}
		int overlapCount = attackingCollider.Overlap(contactFilter, cachedColliders);
		for (int i = 0; i < overlapCount; i++)
		{
			// Skips empty slots and the owner's own collider.
			if (!(cachedColliders[i] == null) && !(cachedColliders[i].transform == null) && !(owner.transform == cachedColliders[i].transform))
			{
				AttackOnServer(cachedColliders[i].transform);
			}
		}
	}

	public bool AttackOnServer(Transform hit)
	{
		if (owner == null)
		{
			return false;
		}
		bool result = false;
		// Knockback follows the current flight direction, not the line to the target.
		Vector2 hitDirection = moveDirection.normalized;
		Hitbox hitbox = hit.GetComponent<Hitbox>();
		if ((bool)hitbox)
		{
			CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
			if ((bool)combatBehaviour && (sharedTarget == null || !sharedTarget.Contains(combatBehaviour)))
			{
				// The unit is added before damage is applied, so a failed hit still blocks later
				// hits from projectiles that share the list.
				sharedTarget?.Add(combatBehaviour);
				EDamageType dType = EDamageType.Projectile;
				float damageAmount = damage;
				int staggeringLevel = this.staggeringLevel;
				float forcePower = externalForcePower;
				DamageInstance damageInstance = DamageInstance.GetDamage(owner, damageId, combatBehaviour.transform.position, targetTeam, damageAmount, dType, fromType, hitDirection, staggeringLevel, forcePower);
				damageInstance.ignoreDefense += ignoreDefense;
				damageInstance.elementalType = elementalType;
				damageInstance.flag = swingId;
				damageInstance.damageObject = base.gameObject;
				// Only an accepted hit counts, fires the callback and plays effects.
				if (combatBehaviour.ApplyDamage(damageInstance) == EApplyDamageResult.Success)
				{
					onAttack?.Invoke(combatBehaviour, damageInstance, this);
					result = true;
					hitCount++;
					RpcCollision(base.transform.position, combatBehaviour.transform.position, combatBehaviour);
				}
			}
		}
		return result;
	}

	[ClientRpc]
	private void RpcCollision(Vector2 startPoint, Vector2 hitPoint, CombatBehaviour combatBehaviour)
	{
		if ((bool)hitFxPrefab)
		{
			// Mirrors the hit effect horizontally to match the owner's facing, or leaves it
			// unmirrored if there is no owner.
			float x = (owner ? Mathf.Sign(owner.transform.localScale.x) : 1f);
			SpriteFx spriteFx = SpriteFx.Pool.Spawn(hitFxPrefab, hitPoint + Random.insideUnitCircle * 0.4f);
			spriteFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(hitPoint - startPoint) + Random.Range(-45f, 45f)));
			Vector3 localScale = spriteFx.transform.localScale;
			localScale.x *= x;
			spriteFx.SetScale(localScale);
		}
		if ((bool)combatBehaviour && !attackSucceededSoundEvent.IsNull)
		{
			// The instance is released right after it starts, so FMOD frees it once playback ends.
			EventInstance eventInstance = FMODUnity.RuntimeManager.CreateInstance(attackSucceededSoundEvent);
			eventInstance.setParameterByName("Material", (float)combatBehaviour.BodyMaterial);
			eventInstance.set3DAttributes(((Vector3)hitPoint).To3DAttributes());
			eventInstance.start();
			eventInstance.release();
		}
	}

	protected virtual void OnUpdateClient()
	{
		// A host already has the exact direction, so it skips the rounded synced value.
		if (base.isServer)
		{
			base.transform.eulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(moveDirection));
		}
		else
		{
			base.transform.eulerAngles = new Vector3(0f, 0f, (float)moveAngleClientSide / 100f);
		}
		// The trail effect is spawned at a random offset within trailFxRandomOffset of the center.
		if (trailFxTimer.Update(Time.deltaTime))
		{
			SpriteFx.Pool.Spawn(trailFxPrefab, base.transform.position + Random.insideUnitSphere * trailFxRandomOffset);
		}
	}

	public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
	{
		this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
		this.fromType = fromType;
		this.damageId = damageId;
		this.damage = damage;
		this.owner = owner;
		this.staggeringLevel = staggeringLevel;
		this.externalForcePower = externalForcePower;
		this.targetTeam = targetTeam;
		this.height = height;
		this.motionDataBegin = motionDataBegin;
		this.motionDataEnd = motionDataEnd;
		this.sharedTarget = sharedTarget;
		this.onAttack = onAttack;
		this.rangeBonus = rangeBonus;
		this.elementalType = elementalType;
		// Both headings are offsets from the angle from motion start to motion end. For example, a
		// delta angle of 90 with start 30 and end -30 gives 120° and 60°.
		base.transform.position = motionDataBegin;
		Vector2 motionDelta = motionDataEnd - motionDataBegin;
		moveDirection = BratavexUtility.GetVector2FromAngle(BratavexUtility.GetAngle(motionDelta) + startMoveAngle);
		targetMoveDirection = BratavexUtility.GetVector2FromAngle(BratavexUtility.GetAngle(motionDelta) + endMoveAngle);
	}

	public override void OnSpawn()
	{
		attackedInSwing.Clear();
		isDestroyed = false;
	}

	public override void OnSpawnFinalized()
	{
		// Runs after Initialize has set moveDirection, so the first synced angle matches the real
		// heading.
		RpcCreateSpawnFx(base.transform.position);
		moveAngleClientSide = (int)(BratavexUtility.GetAngleFromVector(moveDirection) * 100f);
	}

	public override void DestroySelf(bool forceDestroy)
	{
		// Always returns the projectile to the pool; forceDestroy has no effect here.
		Despawn();
	}

	public override void OnDespawn()
	{
		// Clears per-flight state so a pooled instance starts fresh on its next spawn.
		hitCount = 0;
		onAttack = null;
		moveAngleClientSide = 0;
		moveDirection = Vector3.zero;
	}

	[ClientRpc]
	private void RpcCreateDestroyFx(Vector3 position)
	{
		if ((bool)destroyFxPrefab)
		{
			SpriteFx.Pool.Spawn(destroyFxPrefab, position);
		}
	}

	[ClientRpc]
	private void RpcCreateSpawnFx(Vector3 position)
	{
		if ((bool)spawnFxPrefab)
		{
			SpriteFx.Pool.Spawn(spawnFxPrefab, position);
		}
	}

	/// <summary>
	/// Always reports true for this projectile type.
	/// </summary>
	public override bool Weaved()
	{
		return true;
	}
}
