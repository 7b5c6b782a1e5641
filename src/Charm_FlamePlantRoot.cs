/*
 * When the owner's special attack hits with a projectile whose swingId is "FURY", spawns one fire
 * bullet at the struck object, aimed from the owner toward the client-side aim point. The charm
 * then stays unavailable until the 0.32 s cooldown in OnUpdate re-arms it. Damage is a level
 * percentage of the avatar's FireDamage stat.
 */
using UnityEngine;

public class Charm_FlamePlantRoot : Charm_StatusInstance, IAttackableCharm
{
	[Header("Flame Plant Root")]
	public string damageId = "Charm_FlamePlantRoot";

	/// <summary>
	/// Percent of FireDamage: at index 2 with FireDamage 30, the bullet deals 30 * 1.6 = 48.
	/// </summary>
	public int[] fireDamageRatioByLevel = new int[3] { 50, 100, 160 };

	public GameObject bulletPrefab;

	private Timer cooldownTimer = new Timer(0.32f);

	/// <summary>
	/// Starts as true, so the first FURY hit fires at once.
	/// </summary>
	private bool isAvailable = true;

	protected override void OnUpdate()
	{
		base.OnUpdate();
		// The timer advances only while the charm is unavailable.
		if (!isAvailable && cooldownTimer.Update(Time.deltaTime))
		{
			isAvailable = true;
		}
	}

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value = (showAllLevel ? (fireDamageRatioByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + fireDamageRatioByLevel.SafeRandomAccess(maxLevel).ToString()) : fireDamageRatioByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#"));
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("FIREDAMAGE", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		WeaponController.OnSpecialAttack += CreateFlame;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		WeaponController.OnSpecialAttack -= CreateFlame;
	}

	private void CreateFlame(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase projectile)
	{
		if (!NetworkAvatar || NetworkAvatar.IsDead || !isAvailable)
		{
			return;
		}
		// Other special-attack hits neither spawn a bullet nor use up the cooldown.
		if (projectile.swingId == "FURY")
		{
			float damage = Charm_Basic.CalculateDamage(this);
			Bullet.Pool.Spawn(bulletPrefab, (Vector2)behaviour.transform.position, canBeTransparentOnMultiplayer: true, EDamageFromType.None, damageId, damage, 0, 0f, NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), NetworkAvatar.TopdownActor.CenterYPos, NetworkAvatar.transform.position, WeaponController.aimedPositionClientside, null, null, 0f, EDamageElementalType.Fire);
			isAvailable = false;
		}
	}

	public float GetDamage(UnitAvatar avatar)
	{
		float fireDamageMultiplier = (float)fireDamageRatioByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f;
		return avatar.GetCustomStat(ECustomStat.FireDamage) * fireDamageMultiplier;
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
