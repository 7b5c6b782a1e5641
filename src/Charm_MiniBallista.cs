/*
 * Keeps a summoned ballista companion beside the owner while the charm is enabled. Summon spawns
 * the unit on the server, joins it to the owner's faction as its leader, and hooks the unit's
 * attacks to AddCloud and its death to Desummon. OnUpdate removes the unit when the owner dies and
 * summons a new one once defaultReviveTimer runs down while none exists. Level changes heal the
 * unit fully and update its bullet count, and a successful guard can trigger an extra attack. The
 * ICompanionCharm methods describe the companion from the prefab's stats.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class Charm_MiniBallista : Charm_Basic, ICompanionCharm, IAttackableCharm
{
	public LocalizedString unitName = new LocalizedString("Companion_MiniBallista");

	public LocalizedString HPHeader = new LocalizedString("UI_CompanionParam_HP");

	public LocalizedString DamageHeader = new LocalizedString("UI_CompanionParam_Damage");

	public LocalizedString BulletCountHeader = new LocalizedString("UI_CompanionParam_BulletCount");

	public LocalizedString ReviveTimeHeader = new LocalizedString("UI_CompanionParam_ReviveTime");

	public StudioEventEmitter summonSound;

	public StudioEventEmitter desummonSound;

	public StudioEventEmitter reviveSound;

	public GameObject summonFxPrefab;

	public string followerDamageId = "Charm_MiniBallista";

	public int ballistaDamage = 20;

	public int[] bulletCountByLevel = new int[3] { 1, 3, 5 };

	public int[] addCloudPercentByLevel = new int[5] { 20, 40, 60, 80, 100 };

	public Timer defaultReviveTimer = new Timer(20f);

	public GameObject unitPrefab;

	/// <summary>
	/// Live unit, or null after Desummon; Unity's bool test also treats a destroyed object as
	/// absent.
	/// </summary>
	private UnitAI_NewBasic currentUnit;

	private Unit_MiniBallista ballista;

	/// <summary>
	/// Remembered so units summoned later get the same forced chaos damage setting.
	/// </summary>
	private bool chaoticMode;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("PERCENT", showAllLevel ? (ArrayExtensions.SafeRandomAccess(addCloudPercentByLevel, 0).ToString() + "→" + ArrayExtensions.SafeRandomAccess(addCloudPercentByLevel, maxLevel).ToString()) : ArrayExtensions.SafeRandomAccess(addCloudPercentByLevel, LevelToIdx(level)).ToString(), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("COUNT", showAllLevel ? (ArrayExtensions.SafeRandomAccess(bulletCountByLevel, 0).ToString() + "→" + ArrayExtensions.SafeRandomAccess(bulletCountByLevel, maxLevel).ToString()) : ArrayExtensions.SafeRandomAccess(bulletCountByLevel, LevelToIdx(level)).ToString(), Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (base.NetworkAvatar.IsDead)
		{
			Desummon();
		}
		else if (!currentUnit && defaultReviveTimer.Update(Time.deltaTime * (1f + base.NetworkAvatar.GetCustomStatUnsafe("FOLLOWERREVIVE") / 100f)))
		{
			// The FOLLOWERREVIVE stat speeds the timer: at 50 each frame counts 1.5 times, so a
			// 20-second timer elapses in about 13.3 seconds.
			Summon();
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		defaultReviveTimer.SetTimer(0f);
		Summon();
		base.NetworkAvatar.OnGuardSucceeded += OnGuardSucceeded;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		Desummon();
		base.NetworkAvatar.OnGuardSucceeded -= OnGuardSucceeded;
	}

	private void OnGuardSucceeded(DamageInstance instance, bool perfect)
	{
		// The extra attack happens only when a ballista component exists and the
		// ENHANCEDMINIBALLISTA stat is positive.
		if ((bool)ballista && base.NetworkAvatar.GetCustomStatUnsafe("ENHANCEDMINIBALLISTA") > 0)
		{
			ballista.Attack();
		}
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		if ((bool)currentUnit)
		{
			// A level change also restores the companion to full health.
			currentUnit.Avatar.HealPercent(100f);
			if ((bool)ballista)
			{
				ballista.bulletCount = ArrayExtensions.SafeRandomAccess(bulletCountByLevel, LevelToIdx(newLevel));
			}
		}
	}

	private void Summon()
	{
		// Random.insideUnitCircle places the spawn point at most one unit away from the owner in
		// the XY plane.
		Vector3 pos = ((Component)base.NetworkAvatar).transform.position + (Vector3)Random.insideUnitCircle;
		GameObject gameObject = Object.Instantiate(unitPrefab, pos, Quaternion.identity);
		// NetworkServer.Spawn needs an active server, so Summon runs server-side; this charm's
		// game object is passed as the owner.
		NetworkServer.Spawn(gameObject, base.gameObject);
		ballista = gameObject.GetComponent<Unit_MiniBallista>();
		currentUnit = gameObject.GetComponent<UnitAI_NewBasic>();
		currentUnit.Avatar.ChangeFaction(base.NetworkAvatar.faction);
		currentUnit.Avatar.SetLeader(base.NetworkAvatar);
		// These two hooks route the unit's attacks and death back to this charm.
		currentUnit.Avatar.OnAttackUnit += AddCloud;
		currentUnit.Avatar.OnDie += DestroyUnitOnDie;
		currentUnit.Avatar.followerDamageId = followerDamageId;
		if (chaoticMode)
		{
			currentUnit.Avatar.isForcedChaosDamage = true;
		}
		if ((bool)ballista)
		{
			ballista.bulletCount = ArrayExtensions.SafeRandomAccess(bulletCountByLevel, CurrentLevelToIdx());
		}
		// Clients play the summon sound and effect at the spawn point.
		RpcSummon(pos);
	}

	public override void OnCharmEffectRefreshed()
	{
		base.OnCharmEffectRefreshed();
		try
		{
			Debug.Log((object)("OnCharmEffectRefreshed: " + ((Object)this).name));
			// If no unit is summoned, this access throws, and the catch block logs the exception
			// with the charm's name instead of letting it propagate.
			if ((bool)currentUnit.Avatar)
			{
				// The companion's attack becomes CalculateDamage for this charm, truncated to an
				// int.
				currentUnit.Avatar.attack = (int)CalculateDamage(this);
			}
		}
		catch (Exception ex)
		{
			Debug.LogError((object)(ex.ToString() + ((Object)this).name));
		}
	}

	/// <summary>
	/// Flat companion damage, independent of the avatar passed in.
	/// </summary>
	public float GetDamage(UnitAvatar avatar)
	{
		return ballistaDamage;
	}

	private void Desummon()
	{
		if ((bool)currentUnit)
		{
			// The client effect is sent before destruction, while the unit's position can still be
			// read.
			RpcDesummon(((Component)currentUnit).transform.position);
			// The death hook is removed before the leader link is cleared and the networked object
			// is destroyed.
			currentUnit.Avatar.OnDie -= DestroyUnitOnDie;
			currentUnit.Avatar.SetLeader(null);
			NetworkServer.Destroy(((Component)currentUnit).gameObject);
			currentUnit = null;
		}
	}

	[ClientRpc]
	private void RpcSummon(Vector3 pos)
	{
		if ((bool)summonSound)
		{
			((Component)summonSound).transform.position = pos;
			summonSound.Play();
		}
		SpriteFx.Pool.Spawn(summonFxPrefab, pos);
	}

	[ClientRpc]
	private void RpcDesummon(Vector3 pos)
	{
		if ((bool)desummonSound)
		{
			((Component)desummonSound).transform.position = pos;
			desummonSound.Play();
		}
		SpriteFx.Pool.Spawn(summonFxPrefab, pos);
	}

	private void DestroyUnitOnDie(DamageInstance damage)
	{
		Desummon();
	}

	private void AddCloud(UnitAvatar target, DamageInstance damage)
	{
		// Random.Range with ints excludes 100, so rolls are 0–99: at 20% rolls 0–19 proceed, and
		// at 100% every roll does.
		if (Random.Range(0, 100) >= ArrayExtensions.SafeRandomAccess(addCloudPercentByLevel, CurrentLevelToIdx()) || !base.NetworkAvatar || !base.NetworkAvatar.Inventory)
		{
			return;
		}
		// A cloud is added only if the DARKCLOUD combo effect exists, is enabled and is a
		// ComboEffect_DarkCloud.
		ComboEffectBase comboEffectBase = base.NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD");
		if (!(comboEffectBase == null) && comboEffectBase.isEnabled)
		{
			ComboEffect_DarkCloud darkCloudEffect = comboEffectBase as ComboEffect_DarkCloud;
			if (darkCloudEffect != null)
			{
				darkCloudEffect.AddCloud();
			}
		}
	}

	public string GetCompanionName(int level)
	{
		return unitName.ToString();
	}

	public Sprite GetCompanionIcon(int level)
	{
		UnitAvatar unitAvatar = unitPrefab.GetComponent<UnitAvatar>();
		if ((bool)unitAvatar)
		{
			return unitAvatar.MiniFaceChipSprite;
		}
		return null;
	}

	public string GetCompanionDescription(int level)
	{
		return "";
	}

	public string GetCompanionParamHeader(int level)
	{
		// One header per line, in the same order as the values from GetCompanionParamValue.
		return HPHeader.ToString() + "\n" + DamageHeader.ToString() + "\n" + BulletCountHeader.ToString() + "\n" + ReviveTimeHeader.ToString();
	}

	public string GetCompanionParamValue(int level)
	{
		// Values come from the prefab, not the live unit, so the revive time shown is the timer's
		// base length without the FOLLOWERREVIVE speed-up.
		UnitAvatar unitAvatar = unitPrefab.GetComponent<UnitAvatar>();
		if ((bool)unitAvatar)
		{
			int maxHp = (int)unitAvatar.MaxHp;
			int attack = unitAvatar.attack;
			int bulletCount = ArrayExtensions.SafeRandomAccess(bulletCountByLevel, LevelToIdx(level));
			float time = defaultReviveTimer.time;
			return $"{maxHp}\n{attack}\n{bulletCount}\n{time:0.#}";
		}
		// Returned when the prefab has no UnitAvatar.
		return "ERROR";
	}

	public void SetChaoticMode(bool value)
	{
		chaoticMode = value;
		// Only the live unit is changed here; later units pick up chaoticMode in Summon.
		if ((bool)currentUnit)
		{
			if (chaoticMode)
			{
				currentUnit.Avatar.isForcedChaosDamage = true;
			}
			else
			{
				currentUnit.Avatar.isForcedChaosDamage = false;
			}
		}
	}
}
