/*
 * Turns a flame-sword strike into one delayed melee hit at a target point. Initialize stores the
 * attack values, rolls luck once and faces the object from motionDataBegin toward motionDataEnd.
 * On the server, the first spawnTimer tick spawns one MeleeCollision at motionDataEnd and despawns
 * this projectile. Meanwhile every instance spawns sprite effects at that point each time
 * fxSpawnTimer fires, and luck picks the lucky prefabs on both paths.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class SpecialProjectile_FlameSword : ProjectileBase, IMPRelatedProjectile
{
	[Header("Main Elements")]
	public string damageId = "";
	public Vector3 motionDataBegin = Vector3.zero;
	[SyncVar]
	public Vector3 motionDataEnd = Vector3.zero;
	public int staggeringLevel = 1;
	public float externalForcePower = 2f;

	private int hitCount;

	[Header("Spear Attack")]
	public GameObject meleePrefab;
	public GameObject meleePrefabLucky;

	[Header("FX")]
	public GameObject fxPrefab;
	public GameObject fxPrefabLucky;

	public Timer spawnTimer = new Timer(0.05f);

	public Timer fxSpawnTimer = new Timer(0.05f, false, true);

	[Mirror.SyncVar]
	public int usedMP;

	public int NetworkusedMP
	{
		get => usedMP;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
	}

	[Mirror.SyncVar]
	public float rangeBonus;

	public float NetworkrangeBonus
	{
		get => rangeBonus;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
	}

	/// <summary>
	/// Rolled in Initialize by ComboEffect_FlameSword.CheckLuck and synced, so clients pick the
	/// same lucky effect prefab as the server.
	/// </summary>
	[Mirror.SyncVar]
	private bool luck;

	public float damage;

	public bool canBeTransparentOnMultiplayer;

	[Mirror.SyncVar]
	public UnitAvatar owner;

	public UnitAvatar Networkowner
	{
		get => owner;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref owner, 1048576uL, null);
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
	}

	private void Update()
	{
		if (isServer)
		{
			OnUpdateServer();
		}
		if (!fxSpawnTimer.Update(Time.deltaTime))
		{
			return;
		}
		// A lucky roll without a lucky prefab falls back to the normal one; with neither prefab
		// nothing is shown.
		GameObject prefab = (luck && (bool)fxPrefabLucky) ? fxPrefabLucky : fxPrefab;
		if (!prefab)
		{
			return;
		}
		SpriteFx spriteFx = SpriteFx.Pool.Spawn(prefab, motionDataEnd, owner ? owner.gameObject : null);
		if ((bool)owner && (bool)GameCamera.Instance && (bool)GameCamera.Instance.Observer)
		{
			// 1 when the camera's observer is the owner, 0 otherwise.
			int isOwnerObserver = ((GameCamera.Instance.Observer.netId == owner.netId) ? 1 : 0);
			spriteFx.SetTransparentOnMultiplayer(true, isOwnerObserver);
		}
	}

	protected virtual void OnUpdateServer()
	{
		if (!spawnTimer.Update(Time.deltaTime))
		{
			return;
		}
		// The luck bonus is added on top of 100 percent and stacks with the owner stat. For
		// example, damage 100 with FLAMESWORDDAMAGE 20 gives 120, and a bonus constant of 50 then
		// gives 120 * 150 / 100 = 180.
		int luckDamagePercent = 100 + KeywordDatabase.GetConstValue("flameSwordLuckBonusDamagePercent", true);
		GameObject prefab = (luck && (bool)meleePrefabLucky) ? meleePrefabLucky : meleePrefab;
		float finalDamage = damage * (1f + owner.GetCustomStatUnsafe("FLAMESWORDDAMAGE") / 100f);
		finalDamage *= (float)(luck ? luckDamagePercent : 100) / 100f;
		// Position, start and end are all motionDataEnd. The call passes Physical and no onAttack
		// callback, and the element is set on the next line.
		MeleeCollision meleeCollision = MeleeCollision.Pool.Spawn(prefab, motionDataEnd, canBeTransparentOnMultiplayer, fromType, damageId, finalDamage, staggeringLevel, externalForcePower, owner, owner.GetHostileFactionLayers(fromType), height, motionDataEnd, motionDataEnd, sharedTarget, null, 0f, EDamageElementalType.Physical, true);
		meleeCollision.elementalType = elementalType;
		ComboEffect_FlameSword.AddBonusToProjectile(owner, meleeCollision);
		Despawn();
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
		luck = ComboEffect_FlameSword.CheckLuck(owner);
		base.transform.position = motionDataBegin;
		base.transform.eulerAngles = new Vector3(0f, 0f, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
	}

	public override void OnSpawn()
	{
		// Zeroes the spawn timer on every spawn, so state from an earlier pooled use does not
		// carry over.
		spawnTimer.SetTimer(0f);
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
		// Drops the callback so a reused instance never calls the previous attacker's handler.
		hitCount = 0;
		onAttack = null;
	}
}
