/*
 * Runs a damaging ground crack left by a boss, which hurts living units inside its collider until
 * time or a request ends it. The server sets the synced isDestroyed flag either when destroyTimer
 * runs out (if hasDuration is set) or through RequestDestroy. That flag moves the animator from
 * STAY to END, and the END animation's DestroySelf event removes the network object. Damage starts
 * only after the StartAttacking animation event and repeats whenever attackTimer fires. On clients
 * with pyshObserver set, Update also pushes the camera's observer out of the attack collider.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class QQBossAreaCrack : NetworkBehaviour
{
	private UnitAvatar owner;

	private float damage;

	/// <summary>
	/// Shared by every instance and reused for each spatial-hash query.
	/// </summary>
	private static TopdownRigidbody[] cachedOverlapResults = new TopdownRigidbody[20];

	[Header("Has Duration")]
	public bool hasDuration = true;

	public Timer destroyTimer = new Timer(10f);

	public Collider2D attackCollider;

	public Timer attackTimer = new Timer(0.4f);

	public GameObject attackFxPrefab;

	[SyncVar]
	public bool isDestroyed;

	public bool NetworkisDestroyed
	{
		get => isDestroyed;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isDestroyed, 1uL, null);
	}

	private bool attacking;

	[Header("Animator")]
	public Animator2D_Basic crackAnimator;

	public bool pyshObserver;

	public bool IsDestroyed => isDestroyed;

	private void Start()
	{
		if ((bool)crackAnimator)
		{
			var transitions = new List<FSMTransitionMetadata>
			{
		        new FSMTransitionMetadata("IDLE", "STAY", new FSMTransitionCriteria(() => { return true; }), true),
		        new FSMTransitionMetadata("STAY", "END", new FSMTransitionCriteria(() => { return isDestroyed; }), false)
            };
			crackAnimator.SetTransition(transitions);
		}
	}

	private void Update()
	{
		// Runs on each client and moves only the camera's observer, not other units.
		if (base.isClient && pyshObserver && !isDestroyed && (bool)attackCollider && (bool)GameCamera.Instance && (bool)GameCamera.Instance.Observer)
		{
			TopdownRigidbody topdownRigidbody = GameCamera.Instance.Observer.TopdownRigidbody;
			if ((bool)topdownRigidbody && (bool)topdownRigidbody.MovementCollider && topdownRigidbody.MovementCollider.enabled)
			{
				ColliderDistance2D colliderDistance2D = attackCollider.Distance(topdownRigidbody.MovementCollider);
				if (colliderDistance2D.isOverlapped)
				{
					// Distance is negative while the colliders overlap, so this moves the observer
					// by the overlap depth along the reported normal.
					Vector3 pushOut = colliderDistance2D.normal * (0f - colliderDistance2D.distance);
					GameCamera.Instance.Observer.transform.position += pushOut;
				}
			}
		}
		if (!base.isServer)
		{
			return;
		}
		// No damage is dealt on the frame the duration ends. After that, the early return below
		// stops all server work until the object is destroyed.
		if (!isDestroyed && hasDuration && destroyTimer.Update(Time.deltaTime))
		{
			NetworkisDestroyed = true;
		}
		else
		{
			if (isDestroyed)
			{
				return;
			}
			if (attacking && attackTimer.Update(Time.deltaTime))
			{
				int hitCount = TopdownSpatialHash.Overlap(attackCollider, cachedOverlapResults);
				for (int i = 0; i < hitCount; i++)
				{
					if (!cachedOverlapResults[i])
					{
						continue;
					}
					CombatBehaviour combatBehaviour = cachedOverlapResults[i].GetComponent<CombatBehaviour>();
					// Only living UnitAvatar components other than the owner take damage; other
					// CombatBehaviour types are ignored.
					if ((bool)combatBehaviour && combatBehaviour is UnitAvatar { IsDead: false } unitAvatar && !(unitAvatar == owner))
					{
						// Damage is placed at the collider point closest to the unit and has no
						// knockback direction.
						Vector2 point = attackCollider.ClosestPoint(unitAvatar.transform.position);
						DamageInstance damage = DamageInstance.GetDamage(owner, "AreaCrack", point, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.damage, EDamageType.Projectile, EDamageFromType.DirectAttack, Vector2.zero, 0, 0f);
						combatBehaviour.ApplyDamage(damage);
					}
				}
			}
		}
	}

	[AnimatorEvent]
	public void DestroySelf()
	{
		if (base.isServer)
		{
			NetworkServer.Destroy(base.gameObject);
		}
	}

	[AnimatorEvent]
	public void StartAttacking()
	{
		if (base.isServer)
		{
			attacking = true;
		}
		// The effect is spawned on the client side, so on a host both branches run.
		if (base.isClient && (bool)attackFxPrefab)
		{
			SpriteFx.Pool.Spawn(attackFxPrefab, base.transform.position + Vector3.down * 0.0001f);
		}
	}

	public void Initialize(UnitAvatar owner, float damage)
	{
		this.owner = owner;
		this.damage = damage;
	}

	[Server]
	public void RequestDestroy()
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void QQBossAreaCrack::RequestDestroy()' called when server was not active");
			return;
		}
		Debug.Log("QQBossAreaCrack: RequestDestroy");
		NetworkisDestroyed = true;
	}
}
