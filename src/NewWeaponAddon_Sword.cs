/*
 * Four weapon addons, each of which applies a change when enabled and undoes that same change when
 * disabled. The rapier lowers the dash-attack counter and switches the weapon form on the server.
 * Reflect answers successful guards with counter damage. The shield-throwing and sweep addons set
 * flags on a sword-and-shield weapon. Enable and disable must stay paired, because the counter and
 * stat edits are deltas.
 */
using UnityEngine;
using Mirror;
using FMODUnity;

public class WeaponAddon_Rapier : WeaponAddonCommon_Status
{
	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();
		// This decrements rather than assigns, so several sources can lower dash-attack
		// availability at once; the increment in OnDisableAddon restores only this addon's share.
		parent.isDashAttackAvailable--;
		parent.ChangeWeaponFormOnServer("Rapier");
	}
	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		parent.isDashAttackAvailable++;
		parent.ChangeWeaponFormOnServer("");
	}
}

public class WeaponAddon_Reflect : WeaponAddon
{
	public int reflectAmpPer = 200;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();
		// The matching removal in OnDisableAddon stops HandleGuard from running after the addon is
		// off.
		parent.Networkowner.unitAvatar.OnGuardSucceeded += HandleGuard;
	}
	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		parent.Networkowner.unitAvatar.OnGuardSucceeded -= HandleGuard;
	}

	private void HandleGuard(DamageInstance guardedDamage, bool isPerfectGuard)
	{
		if (guardedDamage.origin)
		{
			// Only attackers that are unit avatars are hit back; any other damage origin is
			// ignored.
			UnitAvatar player = guardedDamage.origin as UnitAvatar;
			if (player != null)
			{
				// The percent becomes a multiplier: the default 200 gives 2.0, and a perfect guard
				// raises it to 3.0, so 10 guarded damage reflects as 20, or as 30.
				float amp = reflectAmpPer / 100.0f;
				if (isPerfectGuard)
					amp += 1.0f;
				player.ApplyDamage(DamageInstance.GetDamage(parent.Networkowner.unitAvatar, "Weapon_Reflect", guardedDamage.damagePoint, 0xFFFFFFFF, guardedDamage.damage * amp, EDamageType.Slice, EDamageFromType.None, Vector2.zero));
			}
		}
	}
}

public class WeaponAddon_ShieldThrowing : WeaponAddon
{
	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		// Weapons that are not a sword-and-shield get nothing from this addon.
		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			swordAndShield.shieldThrowing = true;
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			swordAndShield.shieldThrowing = false;
		}
	}
}

public class WeaponAddon_SweepDamage : WeaponAddon
{
	public int specialAttackDamage = 50;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();
		// The bonus is added as a delta and removed with the negated value on disable, so other
		// sources of the same stat are kept.
		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, specialAttackDamage);

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield)
		{
			swordAndShield.guardSweep = true;
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -specialAttackDamage);

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield)
		{
			swordAndShield.guardSweep = false;
		}
	}
}
