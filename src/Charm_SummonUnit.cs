/*
 * Keeps one follower unit alive for the owner. Enabling the effect summons it at a random free
 * spot near the owner. While no follower exists, OnUpdate runs a revive timer sped up by the
 * FOLLOWERREVIVE stat and tries again. Owner death or disabling the effect destroys the follower.
 * Level changes swap its max-HP bonus and recompute its attack from CalculateDamage plus the
 * jellyfish bonuses. The companion methods read the prefab to fill the info panel.
 */
using Mirror;
using UnityEngine;
using FMODUnity;

public class Charm_SummonUnit : Charm_Basic, ICompanionCharm, IAttackableCharm
{
	public StudioEventEmitter summonSound;
	public StudioEventEmitter desummonSound;
	public StudioEventEmitter reviveSound;

	public GameObject summonFxPrefab;
	public GameObject unitPrefab;

	public string followerDamageId = "Charm_GoldenHandbell";

	// ==============================================================
	// Unique Parameter
	public LocalizedString unitName = new("Companion_XXX");	// 펫 이름
	public LocalizedString HPHeader = new("UI_CompanionParam_HP");
	public LocalizedString DamageHeader = new("UI_CompanionParam_Damage");
	public LocalizedString ReviveTimeHeader = new("UI_CompanionParam_ReviveTime");
	public int[] damageByLevel = new int[] { 8, 15, 25, 34, 44 };	// 팔로워 피해
	public int[] hpByLevel = new int[] { 10, 20, 30, 40, 50 };	// 팔로워 최대 체력을 n% 만큼 추가
	public Timer defaultReviveTimer = new Timer(20f);

	private UnitAI_NewBasic currentUnit;
	private RaycastHit2D[] hits = new RaycastHit2D[10];

	[Header("Follower Jellyfish Bonus Flag")]
	public bool isJellyfish;

	/// <summary>
	/// Stored so that a follower summoned later also gets forced chaos damage.
	/// </summary>
	private bool chaoticMode;

	// ==============================================================
	// Monobehavior
	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (NetworkAvatar.IsDead)
		{
			if (currentUnit)
			{
				currentUnit.Avatar.SetLeader(null);
				NetworkServer.Destroy(currentUnit.gameObject);
				currentUnit = null;
			}
			return;
		}

		if (!currentUnit)
		{
			// A FOLLOWERREVIVE of 50 makes the timer run 1.5 times faster, so the 20 s default
			// elapses in about 13.3 s.
			float reduceRatio = 1 + NetworkAvatar.GetCustomStatUnsafe("FOLLOWERREVIVE") / 100f;

			// 20초마다 팔로워 생성
			if (defaultReviveTimer.Update(Time.deltaTime * reduceRatio))
			{
				if (!Summon())
				{
					// A failed placement sets Ratio to 0.8 instead of restarting the timer, so the
					// retry does not wait out a full revive cycle.
					defaultReviveTimer.Ratio = 0.8f;
				}
			}
		}
	}
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		defaultReviveTimer.SetTimer(0f);
		if (!Summon())
		{
			defaultReviveTimer.Ratio = 0.8f;
		}
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();

		if (currentUnit)
		{
			// The RPC is sent before currentUnit is cleared, because RpcDesummon reads currentUnit
			// for its effect position.
			RpcDesummon();

			currentUnit.Avatar.SetLeader(null);
			NetworkServer.Destroy(currentUnit.gameObject);
			currentUnit = null;
		}
	}
	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);

		if (currentUnit)
		{
			// The old level's percentage is removed before the new one is added, so bonuses don't
			// stack: going from 20 to 30 applies −20 and then +30.
			currentUnit.Avatar.AddMaxHpPercent((-hpByLevel.SafeRandomAccess(LevelToIdx(oldLevel), ArrayExtensions.ERandomAccessType.Clamp)));
			currentUnit.Avatar.AddMaxHpPercent((hpByLevel.SafeRandomAccess(LevelToIdx(newLevel), ArrayExtensions.ERandomAccessType.Clamp)));
			UpdateUnitDamageServer();
		}
	}

	[Server]
	public void UpdateUnitDamageServer()
	{
		try
		{
			if (currentUnit && NetworkAvatar)
			{
				// Attack is rebuilt from CalculateDamage on every call, so the jellyfish bonus
				// below is applied once, not piled up across refreshes.
				currentUnit.Avatar.attack = (int)CalculateDamage(this);

				if (isJellyfish && NetworkAvatar)
				{
					// Example: attack 40 with JELLYFISHBASICDAMAGE 25 adds (int)(40 × 25 / 100) =
					// 10, for a total of 50.
					int basicDamage =
						(int)(currentUnit.Avatar.attack *
						NetworkAvatar.GetCustomStatUnsafe("JELLYFISHBASICDAMAGE") / 100f);

					currentUnit.Avatar.attack += basicDamage;

					var active = currentUnit.Avatar.GetCustomStatUnsafe("JELLYFISHDOUBLEATTACK");
					// Adding the negative zeroes the follower's own stat, and the next lines add
					// the owner's value, so the stat is copied rather than accumulated.
					currentUnit.Avatar.AddCustomStatUnsafe("JELLYFISHDOUBLEATTACK", -active);

					var charmDoubleActive = NetworkAvatar.GetCustomStatUnsafe("JELLYFISHDOUBLEATTACK");
					currentUnit.Avatar.AddCustomStatUnsafe("JELLYFISHDOUBLEATTACK", charmDoubleActive);
				}
			}
		}
		catch (System.Exception)
		{
		}
	}
	public override void OnCharmEffectRefreshed()
	{
		base.OnCharmEffectRefreshed();
		UpdateUnitDamageServer();
	}
	private bool Summon()
	{
		Vector3 desiredPos;
		// Up to 100 random spots 0.5–2 units away are tried. Each spot needs a clear ray from the
		// owner and a free circle whose radius is 0.75 times the prefab's width.
		int retry = 100;
		float sizeinfo = 0;
		if (unitPrefab.TryGetComponent(out TopdownActorRenderingMetadata tm))
		{
			sizeinfo = tm.size.x;
		}

		do
		{
			var rndDir = Random.insideUnitCircle;
			desiredPos = NetworkAvatar.transform.position + (Vector3)(rndDir.normalized * Random.Range(0.5f, 2f));

			var dr = desiredPos - NetworkAvatar.transform.position;

			if (!Physics2D.Raycast(NetworkAvatar.transform.position, dr.normalized, dr.magnitude + sizeinfo * 0.75f, CombatManager.BlockCharacterLayerMask))
			{
				if (Physics2D.OverlapCircle(desiredPos, sizeinfo * 0.75f, CombatManager.BlockCharacterLayerMask) == null)
				{
					break;
				}
			}

			retry--;
		}
		while (retry > 0);

		// retry reaches 0 only when every attempt was blocked; a break always leaves it at 1 or
		// more.
		if (retry == 0)
		{
			return false;
		}

		GameObject go = Instantiate(unitPrefab, desiredPos, Quaternion.identity, NetworkAvatar.transform.parent);

		currentUnit = go.GetComponent<UnitAI_NewBasic>();
		// The second argument gives the follower the same owning connection as this charm's
		// object.
		NetworkServer.Spawn(go, gameObject);
		go.AddComponent<UnitAddon_CorpseRemover>();

		currentUnit.Avatar.ChangeFaction(NetworkAvatar.faction);
		currentUnit.Avatar.SetLeader(NetworkAvatar);
		currentUnit.Avatar.OnDie += HandleUnitDie;
		currentUnit.Avatar.followerDamageId = followerDamageId;


		// The current level's max-HP bonus is applied once here; OnUpdatedLevel later swaps it by
		// difference.
		currentUnit.Avatar.AddMaxHpPercent(hpByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp));
		UpdateUnitDamageServer();

		if (chaoticMode)
		{
			currentUnit.Avatar.isForcedChaosDamage = true;
		}

		RpcSummon(desiredPos);
		return true;
	}

	public float GetDamage(UnitAvatar avatar)
	{
		return damageByLevel.SafeRandomAccess(CurrentLevelToIdx());
	}

	private void RpcSummon(Vector3 pos)
	{
		if (summonSound)
		{
			summonSound.transform.position = pos;
			summonSound.Play();
		}
		SpriteFx.Pool.Spawn(summonFxPrefab, pos, null);
	}

	[ClientRpc]
	private void RpcDesummon()
	{
		if (currentUnit)
		{
			if (desummonSound)
			{
				desummonSound.transform.position = currentUnit.transform.position;
				desummonSound.Play();
			}
			SpriteFx.Pool.Spawn(summonFxPrefab, currentUnit.transform.position, null);
		}
	}

	private void HandleUnitDie(DamageInstance dmgInstance)
	{
		// Only unlinks the dead follower. The revive timer in OnUpdate starts only after the unit
		// object is destroyed and currentUnit compares as null.
		currentUnit.Avatar.SetLeader(null);
		currentUnit.Avatar.OnDie -= HandleUnitDie;
	}

	public string GetCompanionName(int level)
	{
		return unitName.ToString();
	}

	public Sprite GetCompanionIcon(int level)
	{
		UnitAvatar avatar = unitPrefab.GetComponent<UnitAvatar>();
		if (avatar)
		{
			return avatar.MiniFaceChipSprite;
		}
		return null;
	}

	public string GetCompanionDescription(int level)
	{
		UnitAvatar avatar = unitPrefab.GetComponent<UnitAvatar>();
		if (avatar)
		{
			return avatar.Name;
		}
		return "";
	}

	public string GetCompanionParamHeader(int level)
	{
		return HPHeader.ToString() + "\n" + DamageHeader.ToString() + "\n" + ReviveTimeHeader.ToString();
	}

	public string GetCompanionParamValue(int level)
	{
		UnitAvatar avatar = unitPrefab.GetComponent<UnitAvatar>();
		if (avatar)
		{
			// Example: a prefab MaxHp of 100 and an hpByLevel value of 30 give (int)(100 + 100 ×
			// 30 / 100f) = 130.
			int hp = (int)(avatar.MaxHp + avatar.MaxHp * hpByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
			int damage = damageByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp);
			float time = defaultReviveTimer.time;
			// The lines match GetCompanionParamHeader: HP, then damage, then revive time with at
			// most one decimal.
			return string.Format("{0}\n{1}\n{2:0.#}", hp, damage, time);
		}
		return "ERROR";
	}

	public void SetChaoticMode(bool value)
	{
		chaoticMode = value;
		if (currentUnit)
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
