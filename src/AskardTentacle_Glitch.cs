/*
 * A networked boss tentacle that, once activated on the server, repeatedly fires volleys of arcing
 * shells around itself, and can be hidden, shown and broken. The server's Update runs the timers
 * and sets the synced bulletState, which drives both animators' state machine from HOLD into
 * BULLET. CreateBullet fires the volley and clears bulletState, and the next volley waits for the
 * timer again. SearchTarget refills targetList, which CreateBullet uses to aim some shells at
 * hostile units. Damage is filtered on the server, and client RPCs show the hit and warning
 * effects.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using JetBrains.Annotations;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class AskardTentacle_Glitch : BreakableProp
{
	private const string HitFxId = "CommonHitFx";

	[SyncVar]
	public UnitAvatar owner;

	/// <summary>
	/// Writes go through Mirror's sync-var setter with dirty bit 16 so the value replicates; isHide
	/// and bulletState use bits 32 and 64.
	/// </summary>
	public UnitAvatar Networkowner
	{
		get => owner;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref owner, 16uL, null);
	}

	public UnitAI_BossBasic ownerAi;

	public UnitOverlaySprite unitOverlaySprite;

	/// <summary>
	/// Server-only flag, not synced, set by Activate; until it is set Update does no attack logic
	/// and ApplyDamage rejects every hit.
	/// </summary>
	private bool isActivate;

	[SyncVar]
	public bool isHide;

	public bool NetworkisHide
	{
		get => isHide;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref isHide, 32uL, null);
	}

	[Header("Bullet")]
	public GameObject bulletPrefab;

	public Timer AttackDelayTimer = new Timer(0.5f, false, false);

	public int bulletCount = 4;

	/// <summary>
	/// Advances only while bulletState is false, so each volley is followed by a full period before
	/// bulletState turns on again.
	/// </summary>
	public Timer bulletStateTimer = new Timer(0.5f);

	/// <summary>
	/// Derived from the bullet prefab in Start: the warning lasts slightly less than the shell's
	/// flight, and its size matches the explosion radius.
	/// </summary>
	private float warningTime;
	private float warningSize;

	/// <summary>
	/// Accumulates every active frame; a shell is aimed at a target only once Check passes, and
	/// that shell resets it.
	/// </summary>
	public Timer targetingFireTimer = new Timer(3f, false, false);

	/// <summary>
	/// Maximum random offset from the tentacle on each axis for untargeted shells; the minimum is
	/// 2.
	/// </summary>
	public float bulletRange_x = 11.5f;

	public float bulletRange_y = 6f;

	[SyncVar]
	public bool bulletState;

	public bool NetworkbulletState
	{
		get => bulletState;
		[param: In]
		set => GeneratedSyncVarSetter(value, ref bulletState, 64uL, null);
	}

	[Header("Target Search")]
	public Timer targetSearchTimer = new Timer(1.5f);

	public float targetSearchRadius = 5f;

	private List<Transform> targetList = new List<Transform>();

	[Header("Animators")]
	public Animator2D_Basic groundAnimator;

	public Animator2D_Basic redAnimator;

	[Header("Fx Prefabs")]
	public GameObject explosionFxPrefab;

	public Transform fxTransform;

	public GameObject warningFxPrefab;

	public Transform warningFxTransform;

	private float rangeDamage;
	
	/// <summary>
	/// Static buffer shared by all instances, so one search sees at most five hits.
	/// </summary>
	private static TopdownRigidbody[] cachedSearchHits = new TopdownRigidbody[5];

	protected override List<FSMTransitionMetadata> GetTransition()
	{
		// IDLE moves to HOLD when its animation ends, and HOLD enters BULLET while bulletState is
		// true. BULLET returns to HOLD when its animation ends. HOLD enters HIDE while isHide is
		// set, and the tentacle returns through IDLE once isHide clears. IDLE, HOLD and BULLET all
		// go to BROKEN when broken.
		return new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "HOLD", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("IDLE", "BROKEN", new FSMTransitionCriteria(() => IsBroken)),
			new FSMTransitionMetadata("HOLD", "BROKEN", new FSMTransitionCriteria(() => IsBroken)),
			new FSMTransitionMetadata("HOLD", "BULLET", new FSMTransitionCriteria(() => bulletState)),
			new FSMTransitionMetadata("BULLET", "HOLD", new FSMTransitionCriteria(() => true), activateOnEnd: true),
			new FSMTransitionMetadata("BULLET", "BROKEN", new FSMTransitionCriteria(() => IsBroken)),
			new FSMTransitionMetadata("HOLD", "HIDE", new FSMTransitionCriteria(() => isHide)),
			new FSMTransitionMetadata("HIDE", "IDLE", new FSMTransitionCriteria(() => !isHide))
		};
	}

	public void Hide()
	{
		// The synced flag moves every peer's state machine into HIDE; only the server toggles the
		// HP bar.
		NetworkisHide = true;
		if (base.isServer)
		{
			TurnOffHPBar();
		}
	}

	public void Show()
	{
		NetworkisHide = false;
		if (base.isServer)
		{
			TurnOnHPBar();
		}
	}

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		Gizmos.color = Color.magenta;
		Gizmos.DrawWireSphere(base.transform.position, targetSearchRadius);
	}

	public void SetDamage(float range)
	{
		rangeDamage = range;
	}

	protected override void Start()
	{
		base.Start();
		// Networkowner must already be assigned, and the prefab must carry both bullet modules
		// used below.
		ownerAi = Networkowner.GetComponent<UnitAI_BossBasic>();
		groundAnimator.SetTransition(GetTransition());
		redAnimator.SetTransition(GetTransition());
		BulletMoveModule_Howitzer howitzerMove = bulletPrefab.GetComponent<BulletMoveModule_Howitzer>();
		BulletDestroyModule_Explode shellExplode = bulletPrefab.GetComponent<BulletDestroyModule_Explode>();
		// For example, a moveTime of 3 gives 2 here; RpcCreateAttackWarning recomputes it as
		// moveTime minus 0.5, which gives 2.5.
		warningTime = howitzerMove.moveTime - 1f;
		warningSize = shellExplode.explodeRadius;
		if (base.isServer)
		{
			TurnOnHPBar();
		}
	}

	protected override void Update()
	{
		if (!base.isServer)
		{
			return;
		}
		// Clears pushes every frame before the base update, so outside forces do not move the
		// tentacle.
		externalForce = Vector3.zero;
		base.Update();
		// Short-circuiting means the delay timer runs only after activation, while the hidden
		// check comes after it, so the delay keeps counting while hidden.
		if (!isActivate || !AttackDelayTimer.Update(Time.deltaTime) || isHide)
		{
			return;
		}
		// When the owner's life has dropped, the pending volley is cancelled and the targets are
		// dropped; the timers stay frozen until this clears.
		if (ownerAi.IsLifeDecreased)
		{
			NetworkbulletState = false;
			targetList.Clear();
			return;
		}
		if (!bulletState && bulletStateTimer.Update(Time.deltaTime))
		{
			NetworkbulletState = true;
		}
		targetingFireTimer.AddTimer(Time.deltaTime);
		if (targetSearchTimer.Update(Time.deltaTime))
		{
			SearchTarget();
		}
	}

	protected void SearchTarget()
	{
		int hitCount = TopdownSpatialHash.CircleCastNonAlloc(base.transform.position, targetSearchRadius, cachedSearchHits);
		targetList.Clear();
		for (int i = 0; i < hitCount; i++)
		{
			// The owner is never a target.
			if (!(cachedSearchHits[i].transform == Networkowner.transform))
			{
				CombatBehaviour hitBehaviour = cachedSearchHits[i].transform.GetComponent<CombatBehaviour>();
				UnitAvatar unitAvatar = hitBehaviour as UnitAvatar;
				// Keeps only living, targetable, hostile, vulnerable units that are not leaders.
				if ((bool)hitBehaviour && unitAvatar != null && !unitAvatar.IsDead && !unitAvatar.canBeTarget.IsFalse() && GetRelation(unitAvatar) == ERelationBehaviour.Hostile && !unitAvatar.IsInvulnerable && !unitAvatar.NetworkLeader)
				{
					targetList.Add(unitAvatar.transform);
				}
			}
		}
	}

	public ERelationBehaviour GetRelation(UnitAvatar target)
    {
        // A null or destroyed target counts as neutral.
        if (!target)
            return ERelationBehaviour.Neutral;

        // The owner's faction and target selector decide the relation, not the tentacle's.
        return RuntimeFactionManager.Instance.GetRelationBehaviour(Networkowner.faction, target.faction, Networkowner.attackableTargetSelector);
    }

	public override EApplyDamageResult ApplyDamage(DamageInstance damage)
	{
		if (!base.isServer)
		{
			return EApplyDamageResult.Fail_Absolute;
		}
		if (isHide)
		{
			return EApplyDamageResult.Fail_Absolute;
		}
		if (damage.origin == Networkowner)
		{
			return EApplyDamageResult.Fail_Absolute;
		}
		if (!isActivate)
		{
			return EApplyDamageResult.Fail_Absolute;
		}
		EApplyDamageResult eApplyDamageResult = base.ApplyDamage(damage);
		// Hit effects play only for successful damage that is neither elemental-effect nor fall
		// damage.
		if (damage.damageType != EDamageType.ElementalEffectDamage && damage.damageType != EDamageType.Fall && eApplyDamageResult == EApplyDamageResult.Success)
		{
			RpcCreateDamageFx(damage.damageResult, damage.direction, damage.isCriticalAttack, damage.useCustomColor, damage.color);
		}
		return eApplyDamageResult;
	}

	[ClientRpc]
	public void RpcCreateDamageFx(int damageResult, Vector2 direction, bool isCritical, bool useCustomColor, Color color)
	{
		if ((bool)unitOverlaySprite)
		{
			unitOverlaySprite.SetDamaged();
		}
		SpriteFx spriteFx = SpriteFx.Pool.Spawn("CommonHitFx", base.transform.position + new Vector3(0f, 0.0001f));
		spriteFx.SetBodyYPos(TopdownActor.CenterYPos);
		spriteFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction)));
		ParticleFx particleFx = ParticleFx.Pool.Spawn("Blood", base.transform.position + new Vector3(0f, 0.0001f));
		particleFx.SetBodyYPos(TopdownActor.CenterYPos);
		particleFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction)));
		if (!UIManager.Instance.IsHidden)
		{
			UI_DamageParticle uI_DamageParticle = UIManager.Pool.Spawn<UI_DamageParticle>(base.transform.position);
			// White by default, yellow on a critical hit, and a custom colour overrides both.
			Color particleColor = ((!isCritical) ? Color.white : Color.yellow);
			if (useCustomColor)
			{
				particleColor = color;
			}
			uI_DamageParticle.SetDamage(Mathf.RoundToInt(damageResult).ToString(), particleColor);
		}
	}

	public void Activate()
	{
		if (base.isServer)
		{
			isActivate = true;
			// Resets both timers, so a full delay and a full bullet-state period elapse after
			// activation.
			AttackDelayTimer.Ratio = 0f;
			bulletStateTimer.Ratio = 0f;
		}
	}

	public void CreateBullet()
	{
		// The explosion effect and the bulletState reset run on any peer that calls this; only the
		// server fires shells.
		SpriteFx.Pool.Spawn(explosionFxPrefab, fxTransform.position + Vector3.down * 0.0001f);
		NetworkbulletState = false;
		if (!base.isServer)
		{
			return;
		}
		if (ownerAi.IsLifeDecreased)
		{
			return;
		}
		for (int i = 0; i < bulletCount; i++)
		{
			// The offset has a random sign on each axis with a magnitude of Lerp(2, range, t). For
			// example, t=0.5 gives x=±6.75 and y=±4 with the default ranges.
			Vector3 shellTarget = base.transform.position + new Vector3(((UnityEngine.Random.Range(0, 2) == 0) ? 1 : (-1)) * Mathf.Lerp(2f, bulletRange_x, UnityEngine.Random.Range(0f, 1f)), ((UnityEngine.Random.Range(0, 2) == 0) ? 1 : (-1)) * Mathf.Lerp(2f, bulletRange_y, UnityEngine.Random.Range(0f, 1f)), 0f);
			// Replaces the random point with the position of a random target once the targeting
			// timer is ready.
			if (targetList.Count > 0 && targetingFireTimer.Check())
			{
				targetingFireTimer.Ratio = 0f;
				shellTarget = targetList.GetRandom().position;
			}
			// Clients receive the warning before the shell is spawned.
			RpcCreateAttackWarning(shellTarget);
			Bullet.Pool.Spawn(bulletPrefab, base.transform.position, false, EDamageFromType.DirectAttack, null, rangeDamage, 5, 5f, Networkowner, Networkowner.GetHostileFactionLayers(), 1f, base.transform.position, shellTarget);
		}
	}

	[ClientRpc]
	private void RpcCreateAttackWarning(Vector2 pos)
	{
		// Shows the warning if there is no CombatManager, or if it allows warnings for this owner.
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(Networkowner))
		{
			BulletMoveModule_Howitzer howitzerMove = bulletPrefab.GetComponent<BulletMoveModule_Howitzer>();
			warningTime = howitzerMove.moveTime - 0.5f;
			AOEWarningFactory.CreateAoe_Ellipse(base.transform.position, pos, AOEWarningFactory.HostileWarningColor, warningSize, warningTime);
		}
	}

	public void CreateWarningFx()
	{
		if (base.isServer)
		{
			RpcCreateWarningFx();
		}
	}

	[ClientRpc]
	public void RpcCreateWarningFx()
	{
		SpriteFx.Pool.Spawn(warningFxPrefab, warningFxTransform.position);
	}

	public void RootDestroy()
	{
		// Only the server destroys the object.
		if (base.isServer)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}
}
