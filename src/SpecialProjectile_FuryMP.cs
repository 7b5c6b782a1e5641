/*
 * Fires a ring of bullets around the owner, with the count and damage bonus scaled by the MP
 * spent. SetUsedMP has to run before the first server update, because it sets bulletCount and
 * damageBonusBy50Mp from KeywordDatabase constants, and despawning does not clear them. Each
 * bulletSpawnTimer tick on the server spawns up to bulletSpawnCountPerTick bullets near the owner,
 * each aimed one angle step further around a full circle. The projectile despawns once bulletCount
 * bullets are out or the owner is gone.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class SpecialProjectile_FuryMP : ProjectileBase, IMPRelatedProjectile
{
	protected readonly RaycastHit2D[] hits = new RaycastHit2D[30];

	[Header("Main Elements")]
	public string damageId = "";
	public Vector3 motionDataBegin = Vector3.zero;
	public Vector3 motionDataEnd = Vector3.zero;
	public int staggeringLevel = 1;
	public float externalForcePower = 2f;

	private int hitCount;

	private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

	[Header("Fire Bullet")]
	public GameObject bulletPrefab_Fire;

	public GameObject bulletPrefab_Ice;

	public GameObject bulletPrefab_Lightning;

	public GameObject bulletPrefab_Physical;

	private int bulletCount;

	private int spawnedBulletCount;

	public int bulletSpawnCountPerTick = 3;

	/// <summary>
	/// Percent added to every bullet's damage; each full 50 MP adds the per-50-MP constant.
	/// </summary>
	public int damageBonusBy50Mp;

	public Timer bulletSpawnTimer = new Timer(0.09f);

	public float startRandomRadius = 0.75f;

	public string bulletCountConstName = "furyMPProjectilePerMP";

	public string damageConstName = "furyMPProjectileDamagePercent";

	public string minimumProjectileCountConstName = "furyMPMinimumProjectileCount";

	public string damageBonusBy50MpConstName = "furyMPProjectileDamageBonusBy50Mp";

	[Mirror.SyncVar]
	public int usedMP;

	public int NetworkusedMP
	{
		get => usedMP;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref usedMP, 65536uL, null);
	}

	[Mirror.SyncVar]
	public float rangeBonus;

	public float NetworkrangeBonus
	{
		get => rangeBonus;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref rangeBonus, 131072uL, null);
	}

	public float damage;

	public bool canBeTransparentOnMultiplayer;

	[Mirror.SyncVar]
	public UnitAvatar owner;

	public UnitAvatar Networkowner
	{
		get => owner;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref owner, 262144uL, null);
	}

	public long targetTeam;

	public EDamageFromType fromType;

	public float height;

	public EDamageElementalType elementalType;

	private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;

	private List<CombatBehaviour> sharedTarget;

	public override int HitCount => hitCount;

	public void SetUsedMP(int usedMP)
	{
		this.usedMP = usedMP;
		int mpPerBullet = KeywordDatabase.GetConstValue(bulletCountConstName, true);
		// Float division, then truncation. For example, 125 MP at 10 MP per bullet gives 12
		// bullets. More than 15 bullets raises the per-tick spawn count by one.
		bulletCount = (int)((float)usedMP / (float)mpPerBullet);
		if (bulletCount > 15)
		{
			bulletSpawnCountPerTick++;
		}
		int minimumCount = KeywordDatabase.GetConstValue(minimumProjectileCountConstName, true);
		// A configured minimum below 1 is raised to 1, so bulletCount is at least 1 after this
		// method.
		if (minimumCount < 1)
		{
			minimumCount = 1;
		}
		if (bulletCount < minimumCount)
		{
			bulletCount = minimumCount;
		}
		int bonusPer50Mp = KeywordDatabase.GetConstValue(damageBonusBy50MpConstName, true);
		// Integer division drops partial steps: 125 MP with a constant of 5 gives 125 / 50 * 5 =
		// 10 percent.
		damageBonusBy50Mp = usedMP / 50 * bonusPer50Mp;
	}

	private void Update()
	{
		if (isServer)
		{
			OnUpdateServer();
		}
	}

	protected virtual void OnUpdateServer()
	{
		if (!bulletSpawnTimer.Update(Time.deltaTime))
		{
			return;
		}
		// A lost owner ends the volley early, since the bullets need its position and hostile
		// layers.
		if (!(bool)owner)
		{
			Despawn();
			return;
		}
		// Stops at the per-tick limit or the total, whichever comes first. A volley of 12 at 3 per
		// tick takes four timer ticks.
		for (int i = 0; i < bulletSpawnCountPerTick && spawnedBulletCount < bulletCount; i++)
		{
			int damagePercent = KeywordDatabase.GetConstValue(damageConstName, true);
			// For example, damage 100 with a percent constant of 40 gives 40, and a 10 percent MP
			// bonus makes it 44 before defaultDamageRatio is applied at spawn.
			float bulletDamage = damage * (float)damagePercent / 100f;
			bulletDamage += bulletDamage * (float)damageBonusBy50Mp / 100f;
			GameObject prefab;
			switch (elementalType)
			{
			case EDamageElementalType.Fire:
				prefab = bulletPrefab_Fire;
				break;
			case EDamageElementalType.Ice:
				prefab = bulletPrefab_Ice;
				break;
			case EDamageElementalType.Lightning:
				prefab = bulletPrefab_Lightning;
				break;
			default:
				// Any element other than Fire, Ice or Lightning uses the physical prefab.
				prefab = bulletPrefab_Physical;
				break;
			}
			Vector3 startPosition = motionDataBegin;
			if ((bool)owner)
			{
				startPosition = owner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * startRandomRadius;
			}
			// Directions are spread evenly by spawn order. With 12 bullets, bullet n aims at n *
			// 30 degrees toward a point 20 units from its start.
			float ratio = (float)spawnedBulletCount / (float)bulletCount;
			Vector3 endPosition = startPosition + (Vector3)BratavexUtility.GetVector2FromAngle(ratio * 360f) * 20f;
			Bullet bullet = Bullet.Pool.Spawn(prefab, startPosition, canBeTransparentOnMultiplayer, fromType, damageId, bulletDamage * defaultDamageRatio, staggeringLevel, externalForcePower, owner, owner.GetHostileFactionLayers(fromType), height, startPosition, endPosition, sharedTarget, onAttack, rangeBonus, elementalType, true);
			// Each bullet inherits this projectile's swing data and modifiers. The critical damage
			// multiplier combines by multiplication, the rest by addition.
			bullet.swingMultiplier = swingMultiplier;
			bullet.additionalCriticalChancePercent += additionalCriticalChancePercent;
			bullet.additionalCriticalDamageRate += additionalCriticalDamageRate;
			bullet.additionalCriticalDamageMultiplier *= additionalCriticalDamageMultiplier;
			bullet.additionalDamagePercent += additionalDamagePercent;
			bullet.ignoreDefense += ignoreDefense;
			bullet.swingId = swingId;
			spawnedBulletCount++;
		}
		if (spawnedBulletCount >= bulletCount)
		{
			Despawn();
		}
	}

	public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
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
		base.transform.position = motionDataBegin;
		base.transform.eulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
	}

	public override void OnSpawn()
	{
		attackedInSwing.Clear();
	}

	public override void OnSpawnFinalized()
	{
	}

	public override void DestroySelf(bool forceDestroy)
	{
		Despawn();
	}

	public override void OnDespawn()
	{
		hitCount = 0;
		// Resets the volley progress so a pooled instance counts from zero. bulletCount and
		// damageBonusBy50Mp wait for the next SetUsedMP.
		spawnedBulletCount = 0;
		onAttack = null;
	}
}
