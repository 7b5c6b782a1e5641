/*
 * Fires a bullet toward the aimed position on the special-attack swings of the owner's weapon, at
 * most once per cooldown, and the bullet can apply a debuff to the unit it hits. OnWeaponActivated
 * records the active weapon in applied. CreateBullet is subscribed to the weapon controller's
 * swing event while the effect is enabled, and it fires only when a weapon is recorded and
 * cooldownTimer reports ready. OnUpdate advances the timer only while it is not ready.
 */
using UnityEngine;

public class Charm_CreateBulletOnSweep : Charm_Basic, IAttackableCharm
{
	[Header("Bullet")]
	public string damageId = "Charm_IcicleVine";

	public EDamageElementalType damageElementalType;

	public float[] damagePercentByLevel = new float[3] { 50f, 90f, 100f };

	public float defaultDamage = 10f;

	public ECustomStat effectElemental = ECustomStat.PhysicalDamage;

	public GameObject bulletPrefab;

	public Timer cooldownTimer = new Timer(0.8f, false, false);

	private WeaponSimple applied;

	[Header("Debuff")]
	public CharacterDebuff debuffPrefab;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#");
		}
		else
		{
			value = damagePercentByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel);
		}

		return new Loc.KeywordValue[4]
		{
			new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
			new Loc.KeywordValue("ELEMENTAL", KeywordDatabase.GetEntity(effectElemental.ToString()).Name),
			new Loc.KeywordValue("PERCENT", value, GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("TIME", cooldownTimer.time.ToString("0.#"))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnSpecialAttackSwing += CreateBullet;
		}

		// Filling the timer on enable lets the first swing after enabling fire at once.
		cooldownTimer.Ratio = 1f;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnSpecialAttackSwing -= CreateBullet;
		}

		Remove();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (!cooldownTimer.Check())
		{
			cooldownTimer.Update(Time.deltaTime);
		}
	}

	protected override void OnWeaponActivated(WeaponSimple weapon)
	{
		base.OnWeaponActivated(weapon);
		// Apply only assigns when nothing is recorded, so clearing first makes applied follow the
		// newly activated weapon.
		Remove();
		Apply(weapon);
	}

	private void Apply(WeaponSimple weapon)
	{
		if ((bool)weapon && !applied)
		{
			applied = weapon;
		}
	}

	private void Remove()
	{
		if ((bool)applied)
		{
			applied = null;
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		// For example, defaultDamage 10, a stat of 40 and level index 1 (90%) give 10 + 40 × 0.9 =
		// 46.
		return defaultDamage + avatar.GetCustomStat(effectElemental) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
	}

	private void CreateBullet(int swing)
	{
		if ((bool)applied && cooldownTimer.Check())
		{
			// Zeroing the ratio restarts the cooldown before the bullet is spawned.
			cooldownTimer.Ratio = 0f;
			float damage = CalculateDamage(this);
			// Direction from the owner to the aim point; it is normalized below so the bullet
			// spawns 0.5 units out along it.
			Vector3 normalized = WeaponController.aimedPositionClientside - NetworkAvatar.transform.position;
			Bullet.Pool.Spawn(bulletPrefab, NetworkAvatar.transform.position + normalized.normalized * 0.5f, true, EDamageFromType.None, damageId, damage, 25, 5f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), 0f, NetworkAvatar.transform.position, WeaponController.aimedPositionClientside, null, InflictDebuff,
				0f, damageElementalType, true);
		}
	}

	private void InflictDebuff(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase @base)
	{
		// Both the owner and the hit unit must be alive, and only UnitAvatar targets receive the
		// debuff.
		if ((bool)debuffPrefab && (bool)NetworkAvatar && !NetworkAvatar.IsDead && behaviour is UnitAvatar unitAvatar && !unitAvatar.IsDead)
		{
			unitAvatar.ApplyDebuff(debuffPrefab, NetworkAvatar);
		}
	}
}
