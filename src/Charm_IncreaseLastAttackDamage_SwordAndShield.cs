/*
 * While enabled, spawns a networked crown object and adds damage to the weapon's final combo
 * swing. The weapon controller's swing and animation events feed AddDamageSwing and
 * OnBeginAttackAnimation, and both can ask the crown for a critical swing. The teleport hook lives
 * from connect to disconnect rather than with the effect, so it checks that a crown exists before
 * moving it.
 */
using System;
using Mirror;
using UnityEngine;

public class Charm_IncreaseLastAttackDamage_SwordAndShield : Charm_Basic
{
	public float[] damagePercentByLevel = new float[2] { 20f, 40f };

	public GameObject crownPrefab;

	private CrownOfPride crownObject;

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		// Weapon events are hooked only if a WeaponController exists; the crown spawns either way.
		if ((bool)(UnityEngine.Object)WeaponController)
		{
			WeaponController.OnSwingCreated += AddDamageSwing;
			WeaponController.OnBeginAttackAnimation += OnBeginAttackAnimation;
		}
		// The owner is set before NetworkServer.Spawn announces the object.
		GameObject gameObject = UnityEngine.Object.Instantiate(crownPrefab, ((Component)NetworkAvatar).transform.position, Quaternion.identity);
		crownObject = gameObject.GetComponent<CrownOfPride>();
		crownObject.SetOwner(NetworkAvatar);
		NetworkServer.Spawn(gameObject);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)(UnityEngine.Object)WeaponController)
		{
			WeaponController.OnSwingCreated -= AddDamageSwing;
			WeaponController.OnBeginAttackAnimation -= OnBeginAttackAnimation;
		}
		if ((bool)(UnityEngine.Object)crownObject)
		{
			// Destroys the crown across the network and clears the reference so later events
			// ignore it.
			NetworkServer.Destroy(crownObject.gameObject);
			crownObject = null;
		}
	}

	protected override void OnConnected(int instanceID)
	{
		base.OnConnected(instanceID);
		NetworkAvatar.OnSetPositionServerside += HandleTeleport;
	}

	protected override void OnDisconnected()
	{
		base.OnDisconnected();
		NetworkAvatar.OnSetPositionServerside -= HandleTeleport;
	}

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string text;
		if (!showAllLevel)
		{
			text = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			text = damagePercentByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("DAMAGE", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	private void HandleTeleport(Vector3 position, bool teleport)
	{
		// Only teleports move the crown.
		if (teleport && (bool)(UnityEngine.Object)crownObject)
		{
			((Component)crownObject).transform.position = position;
		}
	}

	private void OnBeginAttackAnimation(int swingId)
	{
		// Fires the crown's critical swing when the starting animation is the current weapon's
		// final combo index.
		if ((bool)(UnityEngine.Object)WeaponController && (bool)(UnityEngine.Object)WeaponController.currentWeapon && swingId == WeaponController.currentWeapon.finalComboIdx && (bool)(UnityEngine.Object)crownObject)
		{
			crownObject.CreateCriticalSwing();
		}
	}

	private void AddDamageSwing(bool isFinalCombo, ProjectileBase projectile)
	{
		if (!isFinalCombo)
		{
			return;
		}
		// Swings forced into final-combo status trigger the crown here as well.
		if (projectile.forceFinalCombo && (bool)(UnityEngine.Object)crownObject)
		{
			crownObject.CreateCriticalSwing();
		}
		// A level index past the table reads its last entry.
		float percent = damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx());
		// E.g. at level index 1 the final swing gains 40 additional damage percent.
		projectile.additionalDamagePercent += percent;
	}

	public override bool Weaved()
	{
		return true;
	}
}
