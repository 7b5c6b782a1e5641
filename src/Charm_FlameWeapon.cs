/*
 * Attaches a particle effect to the blade area of the active weapon and, on each special attack
 * swing, creates flame ground around the owner with a level-based radius. When a weapon is
 * activated, the effect is removed from the previous weapon before being applied to the new one;
 * disabling unsubscribes and removes it. The applied and weaponFxObject fields are set and cleared
 * together.
 */
using System;
using UnityEngine;

public class Charm_FlameWeapon : Charm_StatusInstance
{
	public GameObject weaponFxPrefab;

	/// <summary>
	/// Radius passed to CreateFlameGround, shown as the CELL keyword.
	/// </summary>
	public float[] radiusByLevel = new float[4] { 0.2f, 0.4f, 0.5f, 0.7f };

	private ParticleSystem weaponFxObject;

	/// <summary>
	/// Non-null while an effect exists; Apply skips its work until Remove clears it.
	/// </summary>
	private WeaponSimple applied;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value = (showAllLevel ? (radiusByLevel.SafeRandomAccess(0).ToString() + "→" + radiusByLevel.SafeRandomAccess(maxLevel).ToString()) : radiusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString());
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("CELL", value)
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnSpecialAttackSwing += CreateFlame;
		}
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnSpecialAttackSwing -= CreateFlame;
		}
		Remove();
	}

	protected override void OnWeaponActivated(WeaponSimple weapon)
	{
		base.OnWeaponActivated(weapon);
		// Removing first makes Apply attach the effect to the new weapon instead of returning
		// early.
		Remove();
		Apply(weapon);
	}

	private void Apply(WeaponSimple weapon)
	{
		if (!weapon)
		{
			return;
		}
		if (!applied)
		{
			applied = weapon;
			NewWeaponBody mainWeaponBody = weapon.mainWeaponBody;
			GameObject gameObject = UnityEngine.Object.Instantiate(weaponFxPrefab, mainWeaponBody.bladeArea.transform);
			weaponFxObject = gameObject.GetComponent<ParticleSystem>();
			weaponFxObject.transform.localPosition = Vector3.zero;
			weaponFxObject.transform.localRotation = Quaternion.identity;
			// Sizes and places the emitter shape to the blade area, so particles cover the blade.
			ParticleSystem.ShapeModule shapeModule = weaponFxObject.shape;
			shapeModule.scale = mainWeaponBody.bladeArea.size;
			shapeModule.position = mainWeaponBody.bladeArea.offset;
		}
	}

	private void Remove()
	{
		if ((bool)applied)
		{
			applied = null;
			UnityEngine.Object.Destroy(weaponFxObject.gameObject);
			weaponFxObject = null;
		}
	}

	private void CreateFlame(int swing)
	{
		// Does nothing when the avatar has no flame ground component.
		if ((bool)NetworkAvatar.NetworkflameGround)
		{
			NetworkAvatar.NetworkflameGround.CreateFlameGround(NetworkAvatar.transform.position, radiusByLevel.SafeRandomAccess(CurrentLevelToIdx()));
		}
	}

    #region Mirror Weaved

    public override bool Weaved()
    {
        return true;
    }

    #endregion
}
