/*
 * Manages a summoned bat for the owner. Enabling the effect instantiates the bat beside the owner,
 * links it back to this charm and spawns it on the network; disabling the effect or stopping the
 * server unlinks and destroys it. While the SUPERPLANET stat is active, weapon swing events
 * advance the bat's fire timer. Teleports move the bat to the owner's new position. GetDamage adds
 * burn or plasma tick damage, scaled by item rarity, on top of the level damage.
 */
using Mirror;
using UnityEngine;
using static Loc;

public class Charm_SummonGreenBat : Charm_Basic, IAttackableCharm
{
	public const float SuperPlanetAtkspdRatio = 0.95f;

	// ==============================================================
	// Unique Parameter
	public GameObject greenbatPrefab;
	[Header("Summon Green Bat")]
	public int[] damageByLevel = new int[0];    // 피해

	/// <summary>
	/// This is a counter, not a flag: each SetEnhancement(true) must be matched by a
	/// SetEnhancement(false), and the bat stays enhanced while any caller still holds it on.
	/// </summary>
	public int isEnhanced;
	public bool IsEnhanced => isEnhanced > 0;

	protected GreenBat greenbatObject;

	/// <summary>
	/// A SyncVar, so clients see the value the server sets from the BLACKHOLE arrangement bonus.
	/// </summary>
	[SyncVar]
	public bool changedToBlackhole = false;

	// ==============================================================
	// Monobehaviour
	public override void OnStopServer()
	{
		base.OnStopServer();
		if (WeaponController)
		{
			WeaponController.OnBeginAttackAnimation -= HandleAttack;
		}

		Debug.Log(greenbatObject);
		// Teardown matches OnDisabledEffect. SetCharm(null) drops the bat's link to this charm
		// before the network object is destroyed.
		if (greenbatObject)
		{
			greenbatObject.SetCharm(null);
			NetworkServer.Destroy(greenbatObject.gameObject);
			greenbatObject = null;
		}
	}
	// ==============================================================
	// BasicKeyword
	// DAMAGE : 피해량
	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damageText;
		if (showAllLevel == false)
		{
			damageText = damageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			damageText = damageByLevel.SafeRandomAccess(0).ToString() + "→" + damageByLevel.SafeRandomAccess(maxLevel);
		}
		string possibleCoin = damageText;

		return new Loc.KeywordValue[]
		{
				new KeywordValue(
					"DAMAGE",
					possibleCoin,
					GetPositiveColor(virtualLevelOffset)
				)
		};
	}

	// ==============================================================
	// Keyword Base Effect Method
	protected override void OnConnected(int instanceID)
	{
		base.OnConnected(instanceID);

		// The teleport hook follows connect and disconnect rather than enable and disable, so it
		// stays subscribed while the effect is off; HandleTeleport checks that the bat exists.
		NetworkAvatar.OnSetPositionServerside += HandleTeleport;
	}
	protected override void OnDisconnected()
	{
		base.OnDisconnected();

		NetworkAvatar.OnSetPositionServerside -= HandleTeleport;
	}
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if (WeaponController)
		{
			WeaponController.OnBeginAttackAnimation += HandleAttack;
			WeaponController.OnBeginDashAttackAnimation += HandleDashAttack;
			WeaponController.OnBeginSpecialAttackAnimation += HandleAttack;
		}

		// The bat is parented to the owner's parent rather than the owner, so it does not ride
		// along with the owner's transform.
		GameObject go = Instantiate(greenbatPrefab, transform.position, Quaternion.identity, NetworkAvatar.transform.parent);

		greenbatObject = go.GetComponent<GreenBat>();
		// The charm link and the enhancement state are set before NetworkServer.Spawn creates the
		// network object.
		greenbatObject.SetCharm(this);
		greenbatObject.isEnhanced = IsEnhanced;

		NetworkServer.Spawn(go);
	}
	public float GetDamage(UnitAvatar avatar)
	{
		int baseDmg = damageByLevel.SafeRandomAccess(CurrentLevelToIdx());

		// Example: level damage 10, a tick damage of 3 and a Rare item give 10 + 3 × 3 = 19.
		// Without PLANETIGNITEDAMAGE the result is just 10.
		if (avatar && avatar.GetCustomStatUnsafe("PLANETIGNITEDAMAGE") > 0)
		{
			float burnDmg;
			EDamageElementalType tickElement;

			if (avatar.GetCustomStatUnsafe("PLASMAACTIVE") > 0)
			{
				burnDmg = CharacterDebuff_Plasma.CalculateTickDamage(avatar, out tickElement);
			}
			else
			{
				burnDmg = CharacterDebuff_Burn.CalculateTickDamage(avatar, out tickElement);
			}

			burnDmg *= GetBurnTickCountByRarity();

			return baseDmg + burnDmg;
		}

		return baseDmg;
	}
	private int GetBurnTickCountByRarity()
	{
		if (NetworkAvatar && Item != null)
		{
			ItemEntity entity = Item.Entity;
			// An item with no entity counts as a single tick, the same as a missing avatar or
			// item.
			if (!entity)
			{
				return 1;
			}

			return entity.rarity switch
			{
				EItemRarity.Uncommon => 2,
				EItemRarity.Rare => 3,
				EItemRarity.Legend => 4,
				EItemRarity.Eternal => 4,
				_ => 1,
			};
		}
		return 1;
	}

	public virtual float GetBatDamage()
	{
		return CalculateDamage(this);
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if (WeaponController)
		{
			WeaponController.OnBeginAttackAnimation -= HandleAttack;
			WeaponController.OnBeginDashAttackAnimation -= HandleDashAttack;
			WeaponController.OnBeginSpecialAttackAnimation -= HandleAttack;
		}

		if (greenbatObject)
		{
			greenbatObject.SetCharm(null);
			NetworkServer.Destroy(greenbatObject.gameObject);
			greenbatObject = null;
		}
	}
	// ==============================================================
	// Private Local Method

	private void HandleAttack(int fireID)
	{
		if (NetworkAvatar.IsDead)
		{
			return;
		}
		if (NetworkAvatar.GetCustomStat(ECustomStat.SUPERPLANET) <= 0)
		{
			return;
		}
		
		if (WeaponController && greenbatObject)
		{
			// Advances the bat's fire timer by 95% of the swing's attack weight; a swing weight of
			// 0.4 adds 0.38 to Ratio.
			greenbatObject.fireIntervalTimer.Ratio += WeaponController.currentWeapon.AttackWeightPerSwing * SuperPlanetAtkspdRatio;
		}
	}

	private void HandleDashAttack()
	{
		if (NetworkAvatar.IsDead)
		{
			return;
		}
		if (NetworkAvatar.GetCustomStat(ECustomStat.SUPERPLANET) <= 0)
		{
			return;
		}

		if (WeaponController && greenbatObject)
		{
			// Dash attacks add the full swing weight, without the 0.95 factor used for normal and
			// special swings.
			greenbatObject.fireIntervalTimer.Ratio += WeaponController.currentWeapon.AttackWeightPerSwing;
		}
	}

	private void HandleMoveFloor(FloorGenerator floor)
	{
		if (greenbatObject)
		{
			greenbatObject.transform.position = NetworkAvatar.transform.position;
			greenbatObject.transform.SetParent(NetworkAvatar.transform.parent);
		}
	}

	private void HandleTeleport(Vector3 position, bool teleport)
	{
		// Only real teleports move the bat; other server-side position changes leave it where it
		// is.
		if (teleport == true && greenbatObject)
		{
			greenbatObject.transform.position = position;
		}
	}

	public void SetEnhancement(bool enhancement)
	{
		if (enhancement)
		{
			isEnhanced++;
		}
		else
		{
			isEnhanced--;
		}

		if (greenbatObject)
		{
			// A live bat is updated at once; a bat spawned later picks up IsEnhanced in
			// OnEnabledEffect.
			greenbatObject.isEnhanced = IsEnhanced;
		}
	}

	protected override void OnApplyArrangementBonus(string activeBonusID)
	{
		base.OnApplyArrangementBonus(activeBonusID);
		if (activeBonusID == "BLACKHOLE") 
		{
			changedToBlackhole = true;	
		}
	}
	protected override void OnRemoveArrangementBonus(string activeBonusID)
	{
		base.OnRemoveArrangementBonus(activeBonusID);
		if (activeBonusID == "BLACKHOLE")
		{
			changedToBlackhole = false;
		}
	}
}
