/*
 * Spawns a boss root that strikes the ground where it stands shortly after spawning, then bursts
 * into two rings of bullets and removes itself. On the server, Initialize stores the owner and
 * damage and starts two coroutines: a hit 0.05 s later on everything inside a flattened ellipse,
 * and the detonation delay, which sets the synced animationExplosion flag. Each client's animator
 * then moves from IDLE to EXPLOSION, and that animation's Anim_Explosion event acts only on the
 * server, where it fires the rings and destroys the network object. Effects, sounds and camera
 * shake reach clients through ClientRpc calls.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class QBossRootExplosion : NetworkBehaviour
{
	/// <summary>
	/// Shared by every instance and reused for each overlap query, so one query works with at most
	/// 20 colliders.
	/// </summary>
	private static Collider2D[] cachedColliders = new Collider2D[20];

	private UnitAvatar owner;

	private float damage;

	[SyncVar]
	public bool animationExplosion;

	public bool NetworkanimationExplosion
	{
		get => animationExplosion;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref animationExplosion, 1uL, null);
	}

	[Header("Collision")]
	public float collisionRadius = 1.5f;

	[Header("Visual")]
	public Animator2D_Basic rootAnimator;

	public GameObject explosionFxPrefab;

	public GameObject bodyWrapper;

	[Header("Sound")]
	public EventReference createSound;

	public EventReference explosionSound;

	[Header("Bullets")]
	public GameObject bulletPrefab;

	public int bulletsPerRing = 36;

	public float secondRingDelay = 0.25f;

	public override void OnStartClient()
	{
		base.OnStartClient();
		// Each client sets the x scale on its own from BratavexUtility.GetRandomSign(0), so the
		// root's facing is not synced.
		base.transform.localScale = new Vector3(BratavexUtility.GetRandomSign(0), 1f, 1f);
	}

    private void Start()
    {
        if (rootAnimator)
        {
            // EXPLOSION is entered once the synced flag turns true; that animation carries the
            // Anim_Explosion event.
            var transitions = new List<FSMTransitionMetadata>
            {
	            new FSMTransitionMetadata("IDLE", "EXPLOSION", new FSMTransitionCriteria(() =>
	            {
		            return animationExplosion;
	            }), false)
            };
            
            rootAnimator.SetTransition(transitions);
        }
    }
    
    [Server]
	public void Initialize(UnitAvatar owner, float damage, float detonationDelay)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void QBossRootExplosion::Initialize(UnitAvatar,System.Single,System.Single)' called when server was not active");
			return;
		}
		this.owner = owner;
		this.damage = damage;
		StartCoroutine(FirstAttackCoroutine(0.05f));
		StartCoroutine(DetonationCoroutine(detonationDelay));
	}

	public void ForceDestroy()
	{
		if (!base.isServer)
		{
			return;
		}
		NetworkServer.Destroy(base.gameObject);
	}

	private IEnumerator FirstAttackCoroutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		// The circle of collisionRadius is only a first pass; the ellipse test below narrows it.
		int hitCount = BratavexPhysics2D.OverlapCircle(base.transform.position, collisionRadius, cachedColliders, CombatManager.Topdown1FLayerMask);
		for (int i = 0; i < hitCount; i++)
		{
			if (cachedColliders[i].TryGetComponent<Hitbox>(out var hitbox))
			{
				CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
				if (!combatBehaviour)
				{
					continue;
				}
				Vector3 offset = cachedColliders[i].transform.position - base.transform.position;
				float radiusX = collisionRadius;
				float radiusY = collisionRadius * 0.5f;
				// Keeps only hits inside an ellipse half as tall as it is wide. With radius 1.5,
				// an offset of (1.2, 0) gives 0.64 and is hit, while (0, 1.0) gives about 1.78 and
				// is skipped even though it lies inside the circle.
				if (!(offset.x * offset.x / (radiusX * radiusX) + offset.y * offset.y / (radiusY * radiusY) > 1f))
				{
					// Knockback points from the root toward the target.
					DamageInstance damage = DamageInstance.GetDamage(owner, "BasicAttack", combatBehaviour.transform.position, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.damage, EDamageType.Slice, EDamageFromType.DirectAttack, (Vector2)(combatBehaviour.transform.position - base.transform.position).normalized, 25, 1f);
					combatBehaviour.ApplyDamage(damage);
				}
			}
		}
		RpcPlayCreateSound();
	}

	[ClientRpc]
	private void RpcPlayCreateSound()
	{
		if (!createSound.IsNull)
		{
			RuntimeManager.PlayOneShot(createSound, base.transform.position);
		}
	}

	private IEnumerator DetonationCoroutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		NetworkanimationExplosion = true;
	}

	[AnimatorEvent]
	public void Anim_Explosion()
	{
		if (!base.isServer)
		{
			return;
		}
		RpcExplode();
		StartCoroutine(FireBulletAndDestroy());
	}

	private IEnumerator FireBulletAndDestroy()
	{
		// With 36 bullets per ring the step is 10 degrees; the second ring is shifted by half a
		// step, 5 degrees, so its bullets fall between those of the first.
		float angleStep = 360f / (float)bulletsPerRing;
		float randomOffset = UnityEngine.Random.Range(0f, 360f);
		RpcExplode();
		FireBulletRing(randomOffset, angleStep);
		yield return new WaitForSeconds(secondRingDelay);
		RpcExplode();
		FireBulletRing(randomOffset + angleStep * 0.5f, angleStep);
		yield return new WaitForSeconds(0.2f);
		// The object is removed 0.2 s after the second ring, which is secondRingDelay + 0.2 s
		// after the explosion event.
		NetworkServer.Destroy(base.gameObject);
	}

	private void FireBulletRing(float offsetAngle, float angleStep)
	{
		// Without a prefab or owner no bullets are fired, but FireBulletAndDestroy still goes on
		// to destroy the object.
		if (!bulletPrefab || !owner)
		{
			return;
		}
		Vector2 origin = base.transform.position + Vector3.up * 0.5f;
		long hostileFactionLayers = owner.GetHostileFactionLayers(EDamageFromType.DirectAttack);
		for (int i = 0; i < bulletsPerRing; i++)
		{
			Vector2 bulletDirection = BratavexUtility.GetVector2FromAngle(offsetAngle + angleStep * (float)i);
			// Each bullet aims at a point 20 units away along its angle, starting from an origin
			// 0.5 units above the root.
			Bullet.Pool.Spawn(bulletPrefab, origin, false, EDamageFromType.DirectAttack, "RootExplosion", damage, 0, 0f, owner, hostileFactionLayers, 0f, origin, origin + bulletDirection * 20f, null, null, 0f, EDamageElementalType.Physical, true);
		}
	}

	[ClientRpc]
	private void RpcExplode()
	{
		if ((bool)explosionFxPrefab)
		{
			SpriteFx.Pool.Spawn(explosionFxPrefab, base.transform.position);
		}
		if (!explosionSound.IsNull)
		{
			RuntimeManager.PlayOneShot(explosionSound, base.transform.position);
		}
		if ((bool)GameCamera.Instance)
		{
			GameCamera.Instance.targetTracker.CreateCameraShaking(base.transform.position, EShakeCameraType.Impact, Vector2.one * 0.15f, 0.15f, 1f);
		}
		if ((bool)bodyWrapper)
		{
			// Hides the root's body when it explodes; the object itself stays until the server
			// destroys it.
			bodyWrapper.SetActive(false);
		}
	}
}
