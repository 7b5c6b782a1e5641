/*
 * Runs a networked "dark cloud" combo effect: a pool of cloud charges that refills over time and
 * is spent on lightning strikes against nearby hostile units. The server advances the pool in
 * Update, which fires UseCloud when cloudTimer elapses; UseCloudCoroutine picks targets and hands
 * each strike to FireLightning. FireLightning either damages at once and sends visuals to the
 * owner only, or strikes a spot after a delayed warning and broadcasts visuals. Clients hold a
 * separate DarkCloudObject created in OnStartClient, and the SyncVar hooks keep it in step with
 * the synced cloud count, radius and big-cloud flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;

public class ComboEffect_DarkCloud : ComboEffectBase
{
	/// <summary>
	/// Set by the server in OnEnableEffect and OnDisableEffect; Update does nothing while it is
	/// false, so no refill or strikes happen.
	/// </summary>
	[SyncVar]
	public bool isDarkCloudActive;

	[Header("Dark Cloud")]
	private DarkCloudObject darkCloudObject;

	/// <summary>
	/// Cap on the pool: MinDarkCloud × (DarkCloudScale + 1) + defaultDarkCloud, or 0 without an
	/// avatar. For example, MinDarkCloud 10 and DarkCloudScale 1 give 10 × 2 + 20 = 40. Several
	/// methods recompute this same formula inline.
	/// </summary>
	public int MaxDarkCloud
	{
		get
		{
			if (Networkavatar != null)
			{
				return Networkavatar.GetCustomStat(ECustomStat.MinDarkCloud) * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1) + defaultDarkCloud;
			}
			return 0;
		}
	}

	/// <summary>
	/// Current charge count. Refills are clamped to the cap, and each spent strike lowers it by one
	/// unless the keep roll succeeds. The hook pushes every new value to the cloud object on
	/// clients.
	/// </summary>
	[SyncVar(hook = "HandleDarkCloudValueChanged")]
	public int darkCloud;

	[SyncVar]
	public int breadBonus;

	[SyncVar]
	public int eternal;

	[SyncVar(hook = "HandleBigCloudChanged")]
	public bool bigCloud;

	/// <summary>
	/// Fill ratio of cloudTimer, copied every in-battle server frame so clients can follow the
	/// strike countdown.
	/// </summary>
	[SyncVar]
	public float cloudRatio;

	/// <summary>
	/// Combo count at which the cloud turns on. It is also the minimum count OnEnableEffect reports
	/// once that threshold is met.
	/// </summary>
	[Header("Combo")]
	public int darkCloudComboCount = 2;

	public LocalizedString darkCloudCreateEffectString = new LocalizedString("ComboEffect_DarkCloud_Create");

	[SyncVar]
	public float lightningIntervalSpeed = 1f;

	/// <summary>
	/// Search radius for targets in UseCloudCoroutine. Its hook only forwards it to the cloud
	/// object on the owning client.
	/// </summary>
	[SyncVar(hook = "HandleCloudRadiusChanged")]
	public float cloudRadius = 5f;

	/// <summary>
	/// Periods of the in-battle refill (5 s, scaled by a stat) and the out-of-battle refill (0.1
	/// s).
	/// </summary>
	private Timer darkCloudGainDuringCombat = new Timer(5f);

	private Timer darkCloudGainWhileOutOfCombat = new Timer(0.1f);

	public GameObject freezeCloudHealFxPrefab;

	public int bigCloudComboCount = 8;

	public Timer cloudTimer = new Timer(2f);

	public int defaultDarkCloud = 20;

	public int defaultRestorePercent = 5;

	/// <summary>
	/// One yield instruction reused between shots of a multishot burst, so every burst spaces its
	/// strikes by 0.133 s.
	/// </summary>
	private WaitForSeconds wait = new WaitForSeconds(0.133f);

	/// <summary>
	/// Static buffers shared by every instance. Their lengths bound how many colliders a single
	/// overlap query can report into them: 22 for the target search and 8 for the delayed strike.
	/// </summary>
	private static Collider2D[] cachedHits = new Collider2D[22];

	private static Collider2D[] cachedColliders = new Collider2D[8];

	/// <summary>
	/// Hook delegates passed to the SyncVar setters and deserializers. The constructor binds them
	/// to the Handle… methods.
	/// </summary>
	public Action<int, int> _Mirror_SyncVarHookDelegate_darkCloud;

	public Action<float, float> _Mirror_SyncVarHookDelegate_cloudRadius;

	public Action<bool, bool> _Mirror_SyncVarHookDelegate_bigCloud;

	public event Action<UnitAvatar> OnAttackUnit;

	public ComboEffect_DarkCloud()
	{
		_Mirror_SyncVarHookDelegate_darkCloud = HandleDarkCloudValueChanged;
		_Mirror_SyncVarHookDelegate_cloudRadius = HandleCloudRadiusChanged;
		_Mirror_SyncVarHookDelegate_bigCloud = HandleBigCloudChanged;
	}

	/// <summary>
	/// Fills the description keywords: the strike interval factor and the two damage percents read
	/// from the keyword database.
	/// </summary>
	public override Loc.KeywordValue[] BuildDefaultEffectKeyword()
	{
		return new Loc.KeywordValue[3]
		{
			new Loc.KeywordValue("TIME", lightningIntervalSpeed.ToString()),
			new Loc.KeywordValue("DAMAGE_PERCENT", KeywordDatabase.GetConstValue("darkCloudDamagePercent", useDungeonManager: true).ToString()),
			new Loc.KeywordValue("DAMAGE_PERCENT_ICE", KeywordDatabase.GetConstValue("darkCloudDamagePercentIce", useDungeonManager: true).ToString())
		};
	}

	protected override void OnRequestComboData(UnitAvatar avatar, List<ComboEffectElement> elements)
	{
		base.OnRequestComboData(avatar, elements);
		// Adds a combo tier at darkCloudComboCount whose text has "DEFAULT" replaced by
		// defaultDarkCloud.
		elements.Add(new ComboEffectElement
		{
			comboCount = darkCloudComboCount,
			effectName = Loc.Convert(darkCloudCreateEffectString.ToString(), "DEFAULT", defaultDarkCloud.ToString(), true)
		});
	}

	/// <summary>
	/// Turns the cloud on at darkCloudComboCount and raises the returned count to at least that
	/// threshold. For example, comboCount 3, threshold 2 and a base result of 0 return 2. This
	/// method only ever sets isDarkCloudActive to true; OnDisableEffect clears it.
	/// </summary>
	protected override int OnEnableEffect(int comboCount, int oldComboCount)
	{
		int returnedCount = base.OnEnableEffect(comboCount, oldComboCount);
		if (comboCount >= darkCloudComboCount)
		{
			NetworkisDarkCloudActive = true;
			if (returnedCount < darkCloudComboCount)
			{
				returnedCount = darkCloudComboCount;
			}
		}
		// bigCloud is recomputed on every call, so a combo dropping below bigCloudComboCount
		// (default 8) turns it off even while the cloud stays active.
		if (comboCount >= bigCloudComboCount)
		{
			NetworkbigCloud = true;
		}
		else
		{
			NetworkbigCloud = false;
		}
		return returnedCount;
	}

	/// <summary>
	/// Clears only the active flag. bigCloud and the charge count keep their values.
	/// </summary>
	protected override void OnDisableEffect()
	{
		base.OnDisableEffect();
		NetworkisDarkCloudActive = false;
	}

	[ServerCallback]
	public void Update()
	{
		// Server only, and idle while the avatar is missing or dead or the cloud is inactive. Out
		// of battle the pool only refills; in battle it refills and also strikes.
		if (!NetworkServer.active || (!Networkavatar) || Networkavatar.IsDead || !isDarkCloudActive)
		{
			return;
		}
		if (!Networkavatar.IsInBattle)
		{
			// Out of battle, every 0.1 s adds 4 charges, then clamps. For example, 38 of 40
			// becomes 42 and is clamped to 40.
			if (darkCloudGainWhileOutOfCombat.Update(Time.deltaTime))
			{
				int maxDarkCloud = Networkavatar.GetCustomStat(ECustomStat.MinDarkCloud) * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1) + defaultDarkCloud;
				if (darkCloud < maxDarkCloud)
				{
					NetworkdarkCloud = darkCloud + 4;
					if (darkCloud > maxDarkCloud)
					{
						NetworkdarkCloud = maxDarkCloud;
					}
				}
			}
		}
		else
		{
			// DARKCLOUDRESTOREDURINGBATTLE speeds up the refill timer; a stat of 50 advances it
			// 1.5 times as fast.
			float restoreTimeScale = 1f + Networkavatar.GetCustomStatUnsafe("DARKCLOUDRESTOREDURINGBATTLE") / 100f;
			if (darkCloudGainDuringCombat.Update(Time.deltaTime * restoreTimeScale))
			{
				int maxDarkCloud = Networkavatar.GetCustomStat(ECustomStat.MinDarkCloud) * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1) + defaultDarkCloud;
				if (darkCloud < maxDarkCloud)
				{
					// Restores defaultRestorePercent of the cap, at least 1 charge. A cap of 40 at
					// 5% gives 2; a cap of 15 gives 0.75, which truncates to 0 and is raised to 1.
					int restoreAmount = (int)((float)(maxDarkCloud * defaultRestorePercent) / 100f);
					if (restoreAmount < 1)
					{
						restoreAmount = 1;
					}
					NetworkdarkCloud = darkCloud + restoreAmount;
					if (darkCloud > maxDarkCloud)
					{
						NetworkdarkCloud = maxDarkCloud;
					}
				}
			}
			// An empty pool also stops cloudTimer and the ratio update, so the countdown holds
			// still until charges return.
			if (darkCloud == 0)
			{
				return;
			}
			// Strike timer scale = lightningIntervalSpeed × (1 + DARKCLOUDSPEED/100 + AttackSpeed
			// × DARKCLOUDATKSPEEDBONUS/10000). For example, speed 1, stat 20, attack speed 50 and
			// bonus 40 give 1 × (1 + 0.2 + 0.2) = 1.4.
			float speedBonus = Networkavatar.GetCustomStatUnsafe("DARKCLOUDSPEED") / 100f;
			float attackSpeedBonus = 0f;
			if (Networkavatar.GetCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS") > 0)
			{
				attackSpeedBonus = Networkavatar.GetCustomStat(ECustomStat.AttackSpeed) * Networkavatar.GetCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS") / 100f / 100f;
			}
			float strikeTimeScale = lightningIntervalSpeed * (1f + speedBonus + attackSpeedBonus);
			if (cloudTimer.Update(Time.deltaTime * strikeTimeScale))
			{
				// Spends charges, because needCloudValue is true.
				UseCloud(needCloudValue: true);
			}
			NetworkcloudRatio = cloudTimer.Ratio;
		}
	}

	public override void OnStartClient()
	{
		base.OnStartClient();
		// Client-side visual placed at a random point within 5 units of the avatar. It is parented
		// to the avatar's parent, not the avatar, so floor changes must re-parent it through
		// HandleAvatarMovedFloor.
		GameObject gameObject = UnityEngine.Object.Instantiate(CombatManager.Instance.darkCloudPrefab, Networkavatar.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 5f, Quaternion.identity, Networkavatar.transform.parent);
		darkCloudObject = gameObject.GetComponent<DarkCloudObject>();
		darkCloudObject.SetParent(this);
		darkCloudObject.bigCloud = bigCloud;
		// Only the owner's cloud object receives the radius, matching the owner check in
		// HandleCloudRadiusChanged.
		if (base.isOwned)
		{
			darkCloudObject.isOwned = true;
			darkCloudObject.SetCloudRadius(cloudRadius);
		}
	}

	public override void OnStopClient()
	{
		base.OnStopClient();
		// Removes the separate cloud object together with this effect's own GameObject.
		UnityEngine.Object.Destroy(darkCloudObject.gameObject);
		UnityEngine.Object.Destroy(base.gameObject);
	}

	public void HandleAvatarMovedFloor(FloorGenerator newFloor)
	{
		// Keeps the cloud under the same parent as the avatar after a floor change.
		darkCloudObject.transform.SetParent(Networkavatar.transform.parent);
	}

	public void HandleAvatarTeleported()
	{
		darkCloudObject.transform.position = Networkavatar.transform.position;
	}

	public void Initialize(int cloud)
	{
		NetworkdarkCloud = cloud;
	}

	[Server]
	public void FreezeCloudHeal(int percent)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void ComboEffect_DarkCloud::FreezeCloudHeal(System.Int32)' called when server was not active");
			return;
		}
		RpcCreateFreezeCloudHealFx();
		// Converts a percent of the cap into a charge count, which AddCloud then multiplies again
		// by (DarkCloudScale + 1). For example, 25% of a cap of 40 gives 10; with DarkCloudScale 1
		// that adds 20.
		int cloud = (int)((float)((Networkavatar.GetCustomStat(ECustomStat.MinDarkCloud) * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1) + defaultDarkCloud) * percent) / 100f);
		AddCloud(cloud);
	}

	public void AddCloud(int cloud = 1)
	{
		int maxDarkCloud = Networkavatar.GetCustomStat(ECustomStat.MinDarkCloud) * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1) + defaultDarkCloud;
		if (darkCloud < maxDarkCloud)
		{
			// Only adds when below the cap, then clamps. For example, cloud 3 with DarkCloudScale
			// 1 adds 6; 38 of 40 becomes 44 and is clamped to 40.
			int addedCloud = cloud * (Networkavatar.GetCustomStat(ECustomStat.DarkCloudScale) + 1);
			Debug.Log($"AddCloud: {addedCloud}");
			NetworkdarkCloud = darkCloud + addedCloud;
			if (darkCloud > maxDarkCloud)
			{
				NetworkdarkCloud = maxDarkCloud;
			}
		}
	}

	/// <summary>
	/// Returns false and adds nothing when breadBonus is zero or negative.
	/// </summary>
	public bool AddCloudByBread()
	{
		if (breadBonus <= 0)
		{
			return false;
		}
		AddCloud(breadBonus);
		return true;
	}

	/// <summary>
	/// DARKCLOUDMULTISHOT sets the number of strikes per burst; zero or negative values fall back
	/// to one strike.
	/// </summary>
	public void UseCloud(bool needCloudValue)
	{
		int multishot = Networkavatar.GetCustomStatUnsafe("DARKCLOUDMULTISHOT");
		if (multishot <= 0)
		{
			multishot = 1;
		}
		StartCoroutine(UseCloudCoroutine(needCloudValue, multishot));
	}

	public void UseCloud(bool needCloudValue, int multishot)
	{
		StartCoroutine(UseCloudCoroutine(needCloudValue, multishot));
	}

	public IEnumerator UseCloudCoroutine(bool needCloudValue, int multishot)
	{
		if (!CombatManager.Instance.PeaceMode)
		{
			List<UnitAvatar> targets = new List<UnitAvatar>();
			// Targets are collected once per burst. They must be alive, not invulnerable,
			// targetable and of a faction hostile to the avatar. PeaceMode skips the whole burst.
			int hitCount = BratavexPhysics2D.OverlapCircle((Vector2)Networkavatar.transform.position, cloudRadius, cachedHits, CombatManager.Topdown1FLayerMask);
			for (int i = 0; i < hitCount; i++)
			{
				Hitbox component = cachedHits[i].GetComponent<Hitbox>();
				if (!component)
				{
					continue;
				}
				CombatBehaviour combatBehaviour = component.GetCombatBehaviour(0);
				if ((bool)combatBehaviour)
				{
					UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
					if ((bool)unitAvatar && !unitAvatar.IsDead && !unitAvatar.IsInvulnerable && unitAvatar.canBeTarget.IsTrue() && CombatManager.ContainsAttackableFaction(unitAvatar.GetHostileFactionLayers(EDamageFromType.None), Networkavatar.faction))
					{
						targets.Add(unitAvatar);
					}
				}
			}
			// Each shot picks a random entry from the same list, so one unit can be hit several
			// times. The list is not refreshed during the 0.133 s waits.
			for (int j = 0; j < multishot; j++)
			{
				// When charges are required, the burst stops striking once darkCloud reaches 0 but
				// still runs out its waits.
				if ((!needCloudValue || darkCloud > 0) && targets.Count > 0)
				{
					int index = UnityEngine.Random.Range(0, targets.Count);
					FireLightning(targets[index]);
					if (needCloudValue)
					{
						// Random.Range(0, 100) yields 0 to 99, so a DARKCLOUDKEEP of 30 spends a
						// charge 70% of the time. A value of 100 or more never spends one; 0 or
						// less always does.
						int keepChance = Networkavatar.GetCustomStatUnsafe("DARKCLOUDKEEP");
						if (UnityEngine.Random.Range(0, 100) >= keepChance)
						{
							NetworkdarkCloud = darkCloud - 1;
						}
					}
				}
				yield return wait;
			}
		}
	}

	public void UseCloudToTarget(UnitAvatar target, int baseDamagePercent)
	{
		if ((bool)target && darkCloud > 0)
		{
			int keepChance = Networkavatar.GetCustomStatUnsafe("DARKCLOUDKEEP");
			if (UnityEngine.Random.Range(0, 100) >= keepChance)
			{
				NetworkdarkCloud = darkCloud - 1;
			}
			FireLightning(target, baseDamagePercent);
		}
	}

	/// <summary>
	/// Player combos damage the target at once and send effects to the owning client. Otherwise the
	/// strike is delayed and aimed at the target's position at call time.
	/// </summary>
	protected virtual void FireLightning(UnitAvatar target, int baseDamagePercent = 100)
	{
		if (isPlayerCombo)
		{
			Vector3 strikePos = (target ? target.transform.position : (base.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle));
			Vector3 strikeDir = strikePos - darkCloudObject.cloudRenderer.transform.position;
			int damagePercent = KeywordDatabase.GetConstValue("darkCloudDamagePercent", useDungeonManager: true);
			int exChance = Networkavatar.GetCustomStatUnsafe("DARKCLOUDLUCK");
			// DARKCLOUDLUCK is a percent chance of an "ex" strike, which doubles the elemental
			// damage terms and uses the _EX effects.
			bool ex = UnityEngine.Random.Range(0, 100) < exChance;
			float damage = 0f;
			bool isIce = false;
			EDamageElementalType elementalType;
			// With DARKCLOUDICE, the larger of lightning and ice damage is scaled by
			// darkCloudDamagePercent and the smaller by darkCloudDamagePercentIce. For example,
			// lightning 100, ice 60, percents 80 and 50 give 80 + 30 = 110, or 220 on an ex
			// strike.
			if (Networkavatar.GetCustomStatUnsafe("DARKCLOUDICE") > 0)
			{
				int iceDamagePercent = KeywordDatabase.GetConstValue("darkCloudDamagePercentIce", useDungeonManager: true);
				isIce = true;
				elementalType = EDamageElementalType.IceAndLightning;
				int lightningDamage = Networkavatar.GetCustomStat(ECustomStat.LightningDamage);
				int iceDamage = Networkavatar.GetCustomStat(ECustomStat.IceDamage);
				damage += (float)Mathf.Max(lightningDamage, iceDamage) * ((float)damagePercent / 100f) * (float)(ex ? 2 : 1);
				damage += (float)Mathf.Min(lightningDamage, iceDamage) * ((float)iceDamagePercent / 100f) * (float)(ex ? 2 : 1);
			}
			else
			{
				elementalType = EDamageElementalType.Lightning;
				damage += (float)Networkavatar.GetCustomStat(ECustomStat.LightningDamage) * ((float)damagePercent / 100f) * (float)(ex ? 2 : 1);
			}
			// DARKCLOUDDAMAGE then adds a percent of the total, and baseDamagePercent scales it.
			// For example, 110 with stat 50 gives 165; at base 50 that becomes 82.5.
			damage += damage * (Networkavatar.GetCustomStatUnsafe("DARKCLOUDDAMAGE") / 100f);
			damage *= (float)baseDamagePercent / 100f;
			DamageInstance damageInstance = DamageInstance.GetDamage(Networkavatar, "Ability_DarkCloud", strikePos, uint.MaxValue, damage, EDamageType.Projectile, EDamageFromType.None, strikeDir.normalized);
			damageInstance.elementalType = elementalType;
			target.ApplyDamage(damageInstance);
			this.OnAttackUnit?.Invoke(target);
			// Only the owner's connection receives this strike's visuals.
			TargetCreateFx(base.connectionToClient, strikePos, ex, isIce);
		}
		else if ((bool)target)
		{
			StartCoroutine(DelayedLightningCoroutine(target.transform.position));
		}
	}

	[TargetRpc]
	private void TargetCreateFx(NetworkConnectionToClient conn, Vector3 targetPos, bool ex, bool isIce)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteVector3(targetPos);
		writer.WriteBool(ex);
		writer.WriteBool(isIce);
		SendTargetRPCInternal(conn, "System.Void ComboEffect_DarkCloud::TargetCreateFx(Mirror.NetworkConnectionToClient,UnityEngine.Vector3,System.Boolean,System.Boolean)", -1744830929, writer, 0);
		NetworkWriterPool.Return(writer);
	}

	private void RpcCreateWarning(Vector3 targetPos)
	{
		// Runs on the server when called from DelayedLightningCoroutine. It shows a 1×1 hostile
		// warning at the target spot when CombatManager is absent or allows the warning for this
		// avatar.
		if ((bool)darkCloudObject && (bool)Networkavatar && (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(Networkavatar)))
		{
			AOEWarningFactory.CreateAoe_Rectangle(targetPos, targetPos, AOEWarningFactory.HostileWarningColor, new Vector2(1f, 1f), 0.5f);
		}
	}

	[ClientRpc]
	private void RpcCreateFx(Vector3 targetPos, bool ex)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteVector3(targetPos);
		writer.WriteBool(ex);
		SendRPCInternal("System.Void ComboEffect_DarkCloud::RpcCreateFx(UnityEngine.Vector3,System.Boolean)", -337116271, writer, 0, includeOwner: true);
		NetworkWriterPool.Return(writer);
	}

	/// <summary>
	/// Warns, waits 0.5 s, then damages the first collider within 0.66 units of the stored spot
	/// that has a Hitbox with a combat behaviour. Units that moved away during the wait escape.
	/// </summary>
	private IEnumerator DelayedLightningCoroutine(Vector3 targetPos)
	{
		RpcCreateWarning(targetPos);
		yield return new WaitForSeconds(0.5f);
		int exChance = Networkavatar.GetCustomStatUnsafe("DARKCLOUDLUCK");
		bool ex = UnityEngine.Random.Range(0, 100) < exChance;
		// Damage follows the same formula as FireLightning but without the baseDamagePercent
		// scaling, and it is limited to the avatar's hostile faction layers.
		int hitCount = BratavexPhysics2D.OverlapCircle(targetPos, 0.66f, cachedColliders, CombatManager.Topdown1FLayerMask);
		for (int i = 0; i < hitCount; i++)
		{
			if (!cachedColliders[i].TryGetComponent<Hitbox>(out var component))
			{
				continue;
			}
			CombatBehaviour combatBehaviour = component.GetCombatBehaviour(0);
			if ((bool)combatBehaviour)
			{
				Vector3 hitDir = combatBehaviour.transform.position - targetPos;
				int damagePercent = KeywordDatabase.GetConstValue("darkCloudDamagePercent", useDungeonManager: true);
				float damage = 0f;
				EDamageElementalType elementalType;
				if (Networkavatar.GetCustomStatUnsafe("DARKCLOUDICE") > 0)
				{
					int iceDamagePercent = KeywordDatabase.GetConstValue("darkCloudDamagePercentIce", useDungeonManager: true);
					elementalType = EDamageElementalType.IceAndLightning;
					int lightningDamage = Networkavatar.GetCustomStat(ECustomStat.LightningDamage);
					int iceDamage = Networkavatar.GetCustomStat(ECustomStat.IceDamage);
					damage += (float)Mathf.Max(lightningDamage, iceDamage) * ((float)damagePercent / 100f) * (float)(ex ? 2 : 1);
					damage += (float)Mathf.Min(lightningDamage, iceDamage) * ((float)iceDamagePercent / 100f) * (float)(ex ? 2 : 1);
				}
				else
				{
					elementalType = EDamageElementalType.Lightning;
					damage += (float)Networkavatar.GetCustomStat(ECustomStat.LightningDamage) * ((float)damagePercent / 100f) * (float)(ex ? 2 : 1);
				}
				damage += damage * (Networkavatar.GetCustomStatUnsafe("DARKCLOUDDAMAGE") / 100f);
				DamageInstance damageInstance = DamageInstance.GetDamage(Networkavatar, "Ability_DarkCloud", targetPos, Networkavatar.GetHostileFactionLayers(EDamageFromType.None), damage, EDamageType.Projectile, EDamageFromType.None, hitDir.normalized);
				damageInstance.elementalType = elementalType;
				combatBehaviour.ApplyDamage(damageInstance);
				// Only one unit is hit per strike, even if several overlap the spot.
				break;
			}
		}
		// Visuals go to all clients whether or not anything was hit.
		RpcCreateFx(targetPos, ex);
	}

	/// <summary>
	/// The null checks in these hooks cover calls made while no cloud object exists on this
	/// instance.
	/// </summary>
	private void HandleDarkCloudValueChanged(int oldValue, int newValue)
	{
		if ((bool)darkCloudObject)
		{
			darkCloudObject.SetCloudValue(newValue);
		}
	}

	private void HandleCloudRadiusChanged(float oldValue, float newValue)
	{
		if (base.isOwned && (bool)darkCloudObject)
		{
			darkCloudObject.SetCloudRadius(newValue);
		}
	}

	private void HandleBigCloudChanged(bool oldValue, bool newValue)
	{
		if ((bool)darkCloudObject)
		{
			darkCloudObject.bigCloud = newValue;
		}
	}

	[ClientRpc]
	private void RpcCreateFreezeCloudHealFx()
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		SendRPCInternal("System.Void ComboEffect_DarkCloud::RpcCreateFreezeCloudHealFx()", -2036855157, writer, 0, includeOwner: true);
		NetworkWriterPool.Return(writer);
	}

	/// <summary>
	/// Draws a strike on the owning client. The beam sprite sits at the target, is rotated toward
	/// the cloud and is stretched to the distance between them; a cloud 3 units above the target
	/// gives size 3. Ex strikes use the "_EX" variants, and ice strikes add an extra head effect.
	/// </summary>
	protected void UserCode_TargetCreateFx__NetworkConnectionToClient__Vector3__Boolean__Boolean(NetworkConnectionToClient conn, Vector3 targetPos, bool ex, bool isIce)
	{
		if (!darkCloudObject)
		{
			return;
		}
		Vector3 targetToCloud = darkCloudObject.cloudRenderer.transform.position - targetPos;
		string effectId = (isIce ? "IceLightningFx" : "LightningFx");
		string effectId2 = (isIce ? "IceLightningHeadFx" : "LightningHeadFx");
		string effectId3 = (isIce ? "IceLightningTailFx" : "LightningTailFx");
		if (ex)
		{
			SpriteFx spriteFx = SpriteFx.Pool.Spawn(effectId + "_EX", targetPos, null);
			spriteFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(targetToCloud)));
			spriteFx.animator2D.SetSizeY(targetToCloud.magnitude);
			SpriteFx.Pool.Spawn(effectId2 + "_EX", targetPos, null).SetRotation(new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f)));
			SpriteFx.Pool.Spawn(effectId3 + "_EX", darkCloudObject.cloudRenderer.transform.position, null);
		}
		else
		{
			SpriteFx spriteFx2 = SpriteFx.Pool.Spawn(effectId, targetPos, null);
			spriteFx2.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(targetToCloud)));
			spriteFx2.animator2D.SetSizeY(targetToCloud.magnitude);
			SpriteFx.Pool.Spawn(effectId2, targetPos, null).SetRotation(new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f)));
			SpriteFx.Pool.Spawn(effectId3, darkCloudObject.cloudRenderer.transform.position, null);
		}
		if (isIce)
		{
			SpriteFx.Pool.Spawn("IceLightningHeadFx_Plus", targetPos, null).SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(targetToCloud)));
		}
		darkCloudObject.Attack();
	}

	/// <summary>
	/// Reads the position and two flags in the order TargetCreateFx wrote them; the connection
	/// argument is passed as null here.
	/// </summary>
	protected static void InvokeUserCode_TargetCreateFx__NetworkConnectionToClient__Vector3__Boolean__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("TargetRPC TargetCreateFx called on server.");
		}
		else
		{
			((ComboEffect_DarkCloud)obj).UserCode_TargetCreateFx__NetworkConnectionToClient__Vector3__Boolean__Boolean(null, reader.ReadVector3(), reader.ReadBool(), reader.ReadBool());
		}
	}

	/// <summary>
	/// Broadcast version of the strike visuals for delayed strikes. It always uses the plain
	/// lightning set and leaves the head effect unrotated.
	/// </summary>
	protected void UserCode_RpcCreateFx__Vector3__Boolean(Vector3 targetPos, bool ex)
	{
		if (!darkCloudObject)
		{
			return;
		}
		Vector3 targetToCloud = darkCloudObject.cloudRenderer.transform.position - targetPos;
		if (ex)
		{
			SpriteFx spriteFx = SpriteFx.Pool.Spawn("LightningFx_EX", targetPos, null);
			spriteFx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(targetToCloud)));
			spriteFx.animator2D.SetSizeY(targetToCloud.magnitude);
			SpriteFx.Pool.Spawn("LightningHeadFx_EX", targetPos, null);
			SpriteFx.Pool.Spawn("LightningTailFx_EX", darkCloudObject.cloudRenderer.transform.position, null);
		}
		else
		{
			SpriteFx spriteFx2 = SpriteFx.Pool.Spawn("LightningFx", targetPos, null);
			spriteFx2.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(targetToCloud)));
			spriteFx2.animator2D.SetSizeY(targetToCloud.magnitude);
			SpriteFx.Pool.Spawn("LightningHeadFx", targetPos, null);
			SpriteFx.Pool.Spawn("LightningTailFx", darkCloudObject.cloudRenderer.transform.position, null);
		}
		darkCloudObject.Attack();
	}

	/// <summary>
	/// Reads the Vector3 and then the bool, in the order RpcCreateFx wrote them.
	/// </summary>
	protected static void InvokeUserCode_RpcCreateFx__Vector3__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateFx called on server.");
		}
		else
		{
			((ComboEffect_DarkCloud)obj).UserCode_RpcCreateFx__Vector3__Boolean(reader.ReadVector3(), reader.ReadBool());
		}
	}

	/// <summary>
	/// Spawns the heal effect at the cloud and sets the effect's body height to the renderer's
	/// local Y, if the prefab, cloud and renderer all exist.
	/// </summary>
	protected void UserCode_RpcCreateFreezeCloudHealFx()
	{
		if ((bool)freezeCloudHealFxPrefab && (bool)darkCloudObject && (bool)darkCloudObject.cloudRenderer)
		{
			SpriteFx.Pool.Spawn(freezeCloudHealFxPrefab, darkCloudObject.transform.position, null).SetBodyYPos(darkCloudObject.cloudRenderer.transform.localPosition.y);
		}
	}

	protected static void InvokeUserCode_RpcCreateFreezeCloudHealFx(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateFreezeCloudHealFx called on server.");
		}
		else
		{
			((ComboEffect_DarkCloud)obj).UserCode_RpcCreateFreezeCloudHealFx();
		}
	}

	/// <summary>
	/// Binds each RPC name to its handler. The names must match the strings passed to
	/// SendRPCInternal and SendTargetRPCInternal exactly, or calls are not routed.
	/// </summary>
	static ComboEffect_DarkCloud()
	{
		RemoteProcedureCalls.RegisterRpc(typeof(ComboEffect_DarkCloud), "System.Void ComboEffect_DarkCloud::RpcCreateFx(UnityEngine.Vector3,System.Boolean)", InvokeUserCode_RpcCreateFx__Vector3__Boolean);
		RemoteProcedureCalls.RegisterRpc(typeof(ComboEffect_DarkCloud), "System.Void ComboEffect_DarkCloud::RpcCreateFreezeCloudHealFx()", InvokeUserCode_RpcCreateFreezeCloudHealFx);
		RemoteProcedureCalls.RegisterRpc(typeof(ComboEffect_DarkCloud), "System.Void ComboEffect_DarkCloud::TargetCreateFx(Mirror.NetworkConnectionToClient,UnityEngine.Vector3,System.Boolean,System.Boolean)", InvokeUserCode_TargetCreateFx__NetworkConnectionToClient__Vector3__Boolean__Boolean);
	}

	public override bool Weaved()
	{
		return true;
	}

	/// <summary>
	/// Each Network… setter updates its field through GeneratedSyncVarSetter with one dirty bit,
	/// from 0x40 to 0x2000. darkCloud, cloudRadius and bigCloud also pass their hooks. Writing the
	/// raw fields directly marks no bit.
	/// </summary>
	public bool NetworkisDarkCloudActive
	{
		get
		{
			return isDarkCloudActive;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref isDarkCloudActive, 64uL, null);
		}
	}

	public int NetworkdarkCloud
	{
		get
		{
			return darkCloud;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref darkCloud, 128uL, _Mirror_SyncVarHookDelegate_darkCloud);
		}
	}

	public float NetworklightningIntervalSpeed
	{
		get
		{
			return lightningIntervalSpeed;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref lightningIntervalSpeed, 256uL, null);
		}
	}

	public int NetworkbreadBonus
	{
		get
		{
			return breadBonus;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref breadBonus, 512uL, null);
		}
	}

	public float NetworkcloudRadius
	{
		get
		{
			return cloudRadius;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref cloudRadius, 1024uL, _Mirror_SyncVarHookDelegate_cloudRadius);
		}
	}

	public int Networketernal
	{
		get
		{
			return eternal;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref eternal, 2048uL, null);
		}
	}

	public bool NetworkbigCloud
	{
		get
		{
			return bigCloud;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref bigCloud, 4096uL, _Mirror_SyncVarHookDelegate_bigCloud);
		}
	}

	public float NetworkcloudRatio
	{
		get
		{
			return cloudRatio;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref cloudRatio, 8192uL, null);
		}
	}

	/// <summary>
	/// A full write sends all eight fields in a fixed order. Otherwise it sends the dirty mask and
	/// then only the flagged fields, in the same order.
	/// </summary>
	public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
	{
		base.SerializeSyncVars(writer, forceAll);
		if (forceAll)
		{
			writer.WriteBool(isDarkCloudActive);
			writer.WriteVarInt(darkCloud);
			writer.WriteFloat(lightningIntervalSpeed);
			writer.WriteVarInt(breadBonus);
			writer.WriteFloat(cloudRadius);
			writer.WriteVarInt(eternal);
			writer.WriteBool(bigCloud);
			writer.WriteFloat(cloudRatio);
			return;
		}
		writer.WriteVarULong(base.syncVarDirtyBits);
		if ((base.syncVarDirtyBits & 0x40L) != 0L)
		{
			writer.WriteBool(isDarkCloudActive);
		}
		if ((base.syncVarDirtyBits & 0x80L) != 0L)
		{
			writer.WriteVarInt(darkCloud);
		}
		if ((base.syncVarDirtyBits & 0x100L) != 0L)
		{
			writer.WriteFloat(lightningIntervalSpeed);
		}
		if ((base.syncVarDirtyBits & 0x200L) != 0L)
		{
			writer.WriteVarInt(breadBonus);
		}
		if ((base.syncVarDirtyBits & 0x400L) != 0L)
		{
			writer.WriteFloat(cloudRadius);
		}
		if ((base.syncVarDirtyBits & 0x800L) != 0L)
		{
			writer.WriteVarInt(eternal);
		}
		if ((base.syncVarDirtyBits & 0x1000L) != 0L)
		{
			writer.WriteBool(bigCloud);
		}
		if ((base.syncVarDirtyBits & 0x2000L) != 0L)
		{
			writer.WriteFloat(cloudRatio);
		}
	}

	/// <summary>
	/// Reads in exactly the order SerializeSyncVars writes, using the mask it sent. Hooked fields
	/// pass their delegates so clients can react to changes.
	/// </summary>
	public override void DeserializeSyncVars(NetworkReader reader, bool initialState)
	{
		base.DeserializeSyncVars(reader, initialState);
		if (initialState)
		{
			GeneratedSyncVarDeserialize(ref isDarkCloudActive, null, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref darkCloud, _Mirror_SyncVarHookDelegate_darkCloud, reader.ReadVarInt());
			GeneratedSyncVarDeserialize(ref lightningIntervalSpeed, null, reader.ReadFloat());
			GeneratedSyncVarDeserialize(ref breadBonus, null, reader.ReadVarInt());
			GeneratedSyncVarDeserialize(ref cloudRadius, _Mirror_SyncVarHookDelegate_cloudRadius, reader.ReadFloat());
			GeneratedSyncVarDeserialize(ref eternal, null, reader.ReadVarInt());
			GeneratedSyncVarDeserialize(ref bigCloud, _Mirror_SyncVarHookDelegate_bigCloud, reader.ReadBool());
			GeneratedSyncVarDeserialize(ref cloudRatio, null, reader.ReadFloat());
			return;
		}
		long num = (long)reader.ReadVarULong();
		if ((num & 0x40L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref isDarkCloudActive, null, reader.ReadBool());
		}
		if ((num & 0x80L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref darkCloud, _Mirror_SyncVarHookDelegate_darkCloud, reader.ReadVarInt());
		}
		if ((num & 0x100L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref lightningIntervalSpeed, null, reader.ReadFloat());
		}
		if ((num & 0x200L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref breadBonus, null, reader.ReadVarInt());
		}
		if ((num & 0x400L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref cloudRadius, _Mirror_SyncVarHookDelegate_cloudRadius, reader.ReadFloat());
		}
		if ((num & 0x800L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref eternal, null, reader.ReadVarInt());
		}
		if ((num & 0x1000L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref bigCloud, _Mirror_SyncVarHookDelegate_bigCloud, reader.ReadBool());
		}
		if ((num & 0x2000L) != 0L)
		{
			GeneratedSyncVarDeserialize(ref cloudRatio, null, reader.ReadFloat());
		}
	}
}
