/*
 * Counter-attacks when the owner evades. The evade handler, attached only while the effect is
 * enabled, works out the direction the hit came from and spawns that direction's fire data attack
 * at attackCreateRadius from the owner. Damage is defaultDamage plus a level percentage of
 * physical damage. BuildKeywords shows that total only when an avatar is given and its status is
 * not ignored, and falls back to defaultDamage otherwise.
 */
using System;
using FMODUnity;
using UnityEngine;

public class Charm_GreenGi : Charm_StatusInstance, IAttackableCharm
{
	[Header("Damage")]
	public string damageId = "Charm_GreenGi";

	public float defaultDamage = 10f;

	public float[] damagePercentByLevel = new float[5] { 50f, 90f, 140f, 200f, 280f };

	[Header("Green Gi")]
	public NewWeaponFireData[] fireData;

	public float attackCreateRadius = 1f;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string percentText;
		float value;
		if (!showAllLevel)
		{
			value = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level));
			percentText = value.ToString("#.#");
		}
		else
		{
			value = damagePercentByLevel.SafeRandomAccess(0);
			percentText = value.ToString("#.#") + "→";
			value = damagePercentByLevel.SafeRandomAccess(maxLevel);
			percentText += value.ToString();
		}
		if ((bool)(UnityEngine.Object)avatar && !ignoreAvatarStatus)
		{
			// This uses the level being displayed rather than the current one, so text built for
			// other levels shows their own totals.
			value = defaultDamage + avatar.GetCustomStat(ECustomStat.PhysicalDamage) * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)) / 100f);
			return new Loc.KeywordValue[3]
			{
				new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
				new Loc.KeywordValue("DMG", percentText, GetPositiveColor(virtualLevelOffset)),
				new Loc.KeywordValue("DAMAGE", value.ToString("#"), GetPositiveColor(virtualLevelOffset))
			};
		}
		return new Loc.KeywordValue[3]
		{
			new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
			new Loc.KeywordValue("DMG", percentText, GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("DAMAGE", defaultDamage.ToString("#"), GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnEvade += Avatar_OnEvade;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnEvade -= Avatar_OnEvade;
	}

	private void Avatar_OnEvade(DamageInstance damage)
	{
		if (!WeaponController)
		{
			return;
		}
		// The direction is random when the damage has neither an origin nor a damage object. The
		// origin wins when both exist.
		Vector2 sourceDirection = UnityEngine.Random.insideUnitCircle.normalized;
		if ((bool)damage.origin)
		{
			Vector3 toOrigin = damage.origin.transform.position - NetworkAvatar.transform.position;
			sourceDirection = toOrigin.normalized;
		}
		else if ((bool)damage.damageObject)
		{
			sourceDirection = (damage.damageObject.transform.position - NetworkAvatar.transform.position).normalized;
		}
		// The angle is sorted into eight 45° sectors centred on multiples of 45°, with indices
		// falling as the angle rises. For example, 100° lies in (67.5, 112.5] and picks 6, while
		// anything above 337.5° or up to 22.5° keeps 0, so fireData needs at least eight entries.
		int dataIdx = 0;
		float angle = BratavexUtility.GetAngle(sourceDirection);
		if (angle < 0f)
		{
			angle += 360f;
		}
		if (angle > 22.5f && angle <= 67.5f)
		{
			dataIdx = 7;
		}
		if (angle > 67.5f && angle <= 112.5f)
		{
			dataIdx = 6;
		}
		if (angle > 112.5f && angle <= 157.5f)
		{
			dataIdx = 5;
		}
		if (angle > 157.5f && angle <= 202.5f)
		{
			dataIdx = 4;
		}
		if (angle > 202.5f && angle <= 247.5f)
		{
			dataIdx = 3;
		}
		if (angle > 247.5f && angle <= 292.5f)
		{
			dataIdx = 2;
		}
		if (angle > 292.5f && angle <= 337.5f)
		{
			dataIdx = 1;
		}
		Vector2 attackPosition = (Vector2)NetworkAvatar.transform.position + sourceDirection.normalized * attackCreateRadius;
		float attackDamage = Charm_Basic.CalculateDamage(this);
		fireData[dataIdx].CreateAttack(EDamageFromType.None, attackDamage, damageId, true, NetworkAvatar, attackPosition, attackPosition + Vector2.up * 0.1f);
	}

	public float GetDamage(UnitAvatar avatar)
	{
		// With 30 physical damage at index 2 (140%), this gives 10 + 42 = 52.
		return defaultDamage + avatar.GetCustomStat(ECustomStat.PhysicalDamage) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
	}
}
