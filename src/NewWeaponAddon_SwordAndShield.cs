/*
 * Sword-and-shield addons and two general ones. Each adds or removes stats as deltas, sets weapon
 * flags, or subscribes to owner events on enable, and reverses this on disable. The
 * opposite-attack guard turns a guard on for each attack animation and off when it ends. The
 * random-weapon activator sets a synced player flag. On the owning client it also shows a one-time
 * tutorial popup once no UI, fade, loading screen or cutscene is in the way.
 */
using UnityEngine;
using Mirror;
using FMODUnity;

public class WeaponAddon_BasicAttack : WeaponAddon
{
	public int basicAttackDamageBonus = 50;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();
		// The bonus is paired with a negated removal in OnDisableAddon; sweeping is switched off
		// while this addon is active and back on afterwards.
		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, basicAttackDamageBonus);

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			// Sweeping is switched off here, which means basic attacks and sweeps do not both get
			// boosted.
			swordAndShield.isSweepAvailable = false;
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, -basicAttackDamageBonus);

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			swordAndShield.isSweepAvailable = true;
		}
	}
}

public class WeaponAddon_ChargedSweep : WeaponAddon
{
	public int specialAttackDamage = 30;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			// The flag is only set on a sword-and-shield weapon, but the damage bonus below is
			// added for any weapon type.
			swordAndShield.chargedSweep = true;
		}

		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, specialAttackDamage);
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();

		var swordAndShield = parent as WeaponSimple_SwordAndShield;
		if (swordAndShield != null)
		{
			swordAndShield.chargedSweep = false;
		}

		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -specialAttackDamage);
	}
}

/// <summary>
/// Adds no behaviour of its own; everything comes from WeaponAddonCommon_StatusUnsafe.
/// </summary>
public class WeaponAddon_DarkCloudSweep : WeaponAddonCommon_StatusUnsafe
{
}

public class WeaponAddon_GuardResist : WeaponAddon
{
	public Sprite sprite;
	public int guardResistPercent = 50;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		var avatar = parent.Networkowner.unitAvatar;

		avatar.AddCustomStat(ECustomStat.GuardResist, guardResistPercent);
		// The custom guard-angle sprite is optional; without one, only the resist stat changes.
		if (sprite != null)
		{
			avatar.SetGuardAngleUICustomSprite(sprite);
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();

		var avatar = parent.Networkowner.unitAvatar;

		avatar.AddCustomStat(ECustomStat.GuardResist, -guardResistPercent);
		// The sprite is only reset when this addon has one, so a null sprite leaves the guard UI
		// as it is.
		if (sprite != null)
		{
			avatar.SetGuardAngleUICustomSprite(null);
		}
	}
}

public class WeaponAddon_OppositeAttackGuard : WeaponAddon
{
	public int additionalAttackSpeed = 10;
	/// <summary>
	/// Tracks whether this addon started the current guard, so Start and Stop each act only once
	/// per attack animation.
	/// </summary>
	private bool guardStart;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, additionalAttackSpeed);

		// Begin and end attack animation events bracket the guard, so the owner guards only while
		// an attack plays.
		parent.Networkowner.OnBeginAttackAnimation += StartOppositeGuard;
		parent.Networkowner.OnEndAttackAnimation += StopOppositeGuard;
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();

		parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.AttackSpeed, -additionalAttackSpeed);

		parent.Networkowner.OnBeginAttackAnimation -= StartOppositeGuard;
		parent.Networkowner.OnEndAttackAnimation -= StopOppositeGuard;
		// Called after unsubscribing so that a guard still running when the addon turns off is
		// ended instead of left active.
		StopOppositeGuard();
	}

	private void StartOppositeGuard(int swingId)
	{
		// Extra begin events from overlapping swings do not start a second guard.
		if (guardStart)
			return;

		guardStart = true;
		parent.Networkowner.unitAvatar.ActivateGuard(90.0f, true, 0.0f, true);
	}

	private void StopOppositeGuard()
	{
		if (!guardStart)
			return;

		guardStart = false;
		parent.Networkowner.unitAvatar.InactivateGuard();
		parent.Networkowner.unitAvatar.InactivateGuardCustomAim();
	}
}

public class WeaponAddon_PerfectGuardBuff : WeaponAddon
{
	public CharacterBuff buffPrefab;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();
		parent.Networkowner.unitAvatar.OnGuardSucceeded += HandleGuard;
	}
	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		parent.Networkowner.unitAvatar.OnGuardSucceeded -= HandleGuard;
	}

	private void HandleGuard(DamageInstance arg1, bool isPerfectGuard)
	{
		if (isPerfectGuard)
		{
			// Only perfect guards grant the buff; an ordinary successful guard does nothing.
			parent.Networkowner.unitAvatar.ApplyBuff(buffPrefab, 1.0f);
		}
	}
}

public class WeaponAddon_RandomWeaponActivator : WeaponAddon
{
	[Header("Tutorial Popup")]
    public LocalizedString tutorialTitle;
    public RectTransform[] tutorialImagePrefabs = new RectTransform[0];
    public RectTransform[] tutorialTextPrefabs = new RectTransform[0];

    /// <summary>
    /// The popup waits 0.75 seconds of clear screen before opening; time only adds up while no
    /// cutscene or message box is up.
    /// </summary>
    private Timer tutorialPopupDelayTimer = new Timer(0.75f);
    /// <summary>
    /// Once set, Update does nothing more, so the popup check runs at most once per addon instance.
    /// </summary>
    private bool showTutorialPopup;

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		// The flag is only set when the avatar carries a PlayerLocalDataStorage; otherwise
		// enabling does nothing beyond the base call.
		if (parent.Networkowner.unitAvatar.TryGetComponent<PlayerLocalDataStorage>(out var playerData))
		{
			playerData.NetworkrandomWeaponOnStart = true;
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();
		if (parent.Networkowner.unitAvatar.TryGetComponent<PlayerLocalDataStorage>(out var playerData))
		{
			playerData.NetworkrandomWeaponOnStart = false;
		}
	}

	void Update()
	{
		if (!showTutorialPopup)
		{
			// Each early return pauses the check for this frame only; it is retried next frame.
			if (parent == null || parent.Networkowner == null || parent.Networkowner.unitAvatar == null)
				return;
			// Only the client that owns the weapon's owner shows the popup.
			if (!parent.Networkowner.isOwned)
				return;
			if (UIManager.Instance.GetElement<UI_BossPanel>().IsOpened)
				return;
			if (UIManager.Instance.GetElement<UI_EmptyPanel>().IsOpened)
				return;
			if (UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().IsOpened)
				return;
			if (UIManager.Instance.CurrentControlStack != null)
				return;
			if (ScreenFader.Instance == null || ScreenFader.Instance.IsFading || GameCamera.Instance.Observer.loadingScreenType != -1)
				return;

			if (CutScenePlayer.Current == null && !UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().IsOpened)
			{
				if (tutorialPopupDelayTimer.Update(Time.deltaTime))
				{
					// Defaults to true, so players with no saved value see the tutorial; the close
					// callback stores false so it is not shown again.
					if (SaveManager.Current.GetBool("RandomWeaponTutorial", true))
					{
						UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(tutorialTitle.ToString(), tutorialImagePrefabs, tutorialTextPrefabs, () =>
						{
							SaveManager.Current.SetBool("RandomWeaponTutorial", false);
						});
					}
					// Set even when the saved flag suppresses the popup, which ends the per-frame
					// checks.
					showTutorialPopup = true;
				}
			}
		}
	}
}
