/*
 * While the owner is alive and in battle, runs a cooldown. When it elapses, a short search timer
 * starts, and when that elapses a volley is fired: a level-based number of fire meteor bullets,
 * one every 0.2 s, each landing on a random hostile creature near the client-side aim point, or on
 * a random spot around the owner if none is found. Each hit applies a burn debuff. Normal, dash
 * and special attack animations store a cooldown bonus stat in addCooldown, which the next update
 * feeds into the cooldown timer while the charm is recharging. Damage is a level percentage of the
 * avatar's FireDamage stat, raised by a further percentage bonus stat.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Charm_FlameGround_Meteor : Charm_Basic, IAttackableCharm
{
	public string damageId = "Charm_Meteor";

	public GameObject bulletPrefab;

	/// <summary>
	/// Percent of FireDamage, indexed by the current level.
	/// </summary>
	public int[] damagesByLevel = new int[3] { 20, 40, 60 };

	/// <summary>
	/// Meteors per volley: the fifth entry fires two, the others fire one.
	/// </summary>
	public int[] countByLevel = new int[5] { 1, 1, 1, 1, 2 };

	/// <summary>
	/// Time between volleys; its length is also shown as the TIME keyword.
	/// </summary>
	public Timer cooldownTimer = new Timer(7f);

	/// <summary>
	/// After the cooldown ends, the volley also waits for this timer, which adds 0.75 s.
	/// </summary>
	public Timer searchTimer = new Timer(0.75f);

	public bool isAvailable;

	public CharacterDebuff_Burn debuffPrefab;

	/// <summary>
	/// Stored in tenths of a second. Each animation handler overwrites it rather than adding to it,
	/// so only the latest bonus is used.
	/// </summary>
	private int addCooldown;

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnBeginAttackAnimation += OnBeginAttackAnimation;
			WeaponController.OnBeginDashAttackAnimation += OnBeginDashAttackAnimation;
			WeaponController.OnBeginSpecialAttackAnimation += OnBeginSpecialAttackAnimation;
		}
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnBeginAttackAnimation -= OnBeginAttackAnimation;
			WeaponController.OnBeginDashAttackAnimation -= OnBeginDashAttackAnimation;
			WeaponController.OnBeginSpecialAttackAnimation -= OnBeginSpecialAttackAnimation;
		}
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		// While the owner is dead or out of battle, both timers stop advancing.
		if (NetworkAvatar.IsDead || !NetworkAvatar.IsInBattle)
		{
			return;
		}
		if (!isAvailable)
		{
			if (addCooldown > 0)
			{
				Debug.Log((object)("Add Cooldown: " + addCooldown));
				// Converts from tenths, so a stored 15 becomes 1.5, then clears the value so it is
				// applied only once.
				cooldownTimer.AddTimer((float)addCooldown / 10f);
				addCooldown = 0;
			}
			if (cooldownTimer.Update(Time.deltaTime))
			{
				isAvailable = true;
			}
		}
		else if (searchTimer.Update(Time.deltaTime))
		{
			// Cleared before firing, so the next frame starts a new cooldown while the coroutine
			// is still firing.
			isAvailable = false;
			Meteor(countByLevel.SafeRandomAccess(CurrentLevelToIdx()));
		}
	}

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damageText = (showAllLevel ? (damagesByLevel.SafeRandomAccess(0).ToString() + "→" + damagesByLevel.SafeRandomAccess(maxLevel).ToString()) : damagesByLevel.SafeRandomAccess(LevelToIdx(level)).ToString());
		string countText = (showAllLevel ? (countByLevel.SafeRandomAccess(0).ToString() + "→" + countByLevel.SafeRandomAccess(maxLevel).ToString()) : countByLevel.SafeRandomAccess(LevelToIdx(level)).ToString());
		return new Loc.KeywordValue[3]
		{
			new Loc.KeywordValue("TIME", cooldownTimer.time.ToString("0.#")),
			new Loc.KeywordValue("DAMAGE", damageText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("COUNT", countText, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	private List<UnitAvatar> SearchTarget(Vector3 aimPosition)
	{
		List<UnitAvatar> targets = new List<UnitAvatar>();
		foreach (UnitAvatar allCreature in CombatManager.Instance.AllCreatures)
		{
			// A target must be alive, not the owner, targetable, no higher than YPos 5, active,
			// hostile to the owner's faction, and within 8 units of the aim point.
			if ((bool)allCreature && !allCreature.IsDead && !(allCreature == NetworkAvatar) && !SByteExtensions.IsFalse(allCreature.canBeTarget) && !(allCreature.TopdownActor.YPos > 5f) && allCreature.gameObject.activeSelf && CombatManager.ContainsAttackableFaction(allCreature.GetHostileFactionLayers(), NetworkAvatar.faction) && !(Vector3.Distance(allCreature.transform.position, aimPosition) > 8f))
			{
				targets.Add(allCreature);
			}
		}
		return targets;
	}

	private void Meteor(int fireCount)
	{
		StartCoroutine(MeteorCoroutine(fireCount));
	}

	private IEnumerator MeteorCoroutine(int fireCount)
	{
		for (int i = 0; i < fireCount; i++)
		{
			// The search runs again for every meteor, so RemoveAt affects only this list and a
			// later meteor can hit the same creature.
			List<UnitAvatar> targets = SearchTarget(WeaponController.aimedPositionClientside);
			Vector2 landingPosition;
			if (targets.Count > 0)
			{
				int index = Random.Range(0, targets.Count);
				landingPosition = targets[index].transform.position;
				targets.RemoveAt(index);
			}
			else
			{
				// With no target, the meteor lands at a random point within 4 units of the owner.
				landingPosition = (Vector2)NetworkAvatar.transform.position + Random.insideUnitCircle * 4f;
			}
			// The meteor starts 2 units to the left or right of where it lands.
			float startOffsetX = ((Random.Range(0, 2) != 0) ? (-2) : 2);
			float damage = Charm_Basic.CalculateDamage(this);
			// HandleAttack is passed as the hit callback, which is what applies the burn.
			Bullet.Pool.Spawn(bulletPrefab, landingPosition, true, EDamageFromType.None, damageId, damage, 25, 3f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), 4.5f, landingPosition + new Vector2(startOffsetX, 0f), landingPosition, null, HandleAttack, 0f, EDamageElementalType.Fire);
			yield return new WaitForSeconds(0.2f);
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		float fireDamage = avatar.GetCustomStat(ECustomStat.FireDamage);
		float baseDamage = fireDamage * ((float)damagesByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
		// Example: FireDamage 50 at level index 1 (40%) gives a base of 20; a bonus stat of 25
		// adds 5, for 25 in total.
		return baseDamage + baseDamage * avatar.GetCustomStatUnsafe("REDSNAKEEYEDAMAGEBONUS") / 100f;
	}

	private void HandleAttack(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase projectile)
	{
		// No debuff is applied when the damage instance ignores debuffs.
		if (behaviour is UnitAvatar unitAvatar && !instance.ignoreDebuff)
		{
			unitAvatar.ApplyDebuff(debuffPrefab, NetworkAvatar);
		}
	}

	private void OnBeginSpecialAttackAnimation(int obj)
	{
		if ((bool)NetworkAvatar && !NetworkAvatar.IsDead)
		{
			int cooldownBonus = NetworkAvatar.GetCustomStatUnsafe("REDSNAKEEYEATKCOOLDOWNBONUS");
			// A bonus of zero or less leaves any stored value as it is.
			if (cooldownBonus > 0)
			{
				addCooldown = cooldownBonus;
			}
		}
	}

	private void OnBeginDashAttackAnimation()
	{
		if ((bool)NetworkAvatar && !NetworkAvatar.IsDead)
		{
			int cooldownBonus = NetworkAvatar.GetCustomStatUnsafe("REDSNAKEEYEATKCOOLDOWNBONUS");
			if (cooldownBonus > 0)
			{
				addCooldown = cooldownBonus;
			}
		}
	}

	private void OnBeginAttackAnimation(int obj)
	{
		if ((bool)NetworkAvatar && !NetworkAvatar.IsDead)
		{
			int cooldownBonus = NetworkAvatar.GetCustomStatUnsafe("REDSNAKEEYEATKCOOLDOWNBONUS");
			if (cooldownBonus > 0)
			{
				addCooldown = cooldownBonus;
			}
		}
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
