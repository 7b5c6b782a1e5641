/*
 * Grants a magic damage bonus equal to the owner's move-speed bonus in percent, capped by the
 * per-level value in magicDamageByLevel. The speed is sampled once per updateTiemr period, and
 * UpdateDamage runs only when the rounded percentage differs from the last check. Before adding a
 * new bonus to ECustomStat.MagicDamageBonus it removes the previous one, so addedDamage is the
 * amount currently applied. addedDamage is a Mirror SyncVar whose hook creates, updates or removes
 * an effect HUD entry when the value changes.
 */
using Mirror;
using UnityEngine;

public class Charm_MagicDamageBySpeed : Charm_Basic
{
	public int[] magicDamageByLevel = new int[3] { 10, 20, 30 };

	public Timer updateTiemr = new Timer(1f);

	[Header("Value HUD")]
	public UI_EffectHUD_Basic valueHUDPrefab;

	public string valueHUD_ID;

	[SyncVar(hook = "HookDamage")]
	public int addedDamage;

	/// <summary>
	/// Speed percentage seen by the last recalculation; OnUpdate compares against it to skip work
	/// when speed is unchanged.
	/// </summary>
	private int lastCheckedSpeed;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("DAMAGE", showAllLevel ? (ArrayExtensions.SafeRandomAccess(magicDamageByLevel, 0).ToString("+0;-#") + "→" + ArrayExtensions.SafeRandomAccess(magicDamageByLevel, maxLevel).ToString()) : ArrayExtensions.SafeRandomAccess(magicDamageByLevel, LevelToIdx(level)).ToString("+0;-#"), Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnUpdate()
	{
		if (updateTiemr.Update(Time.deltaTime))
		{
			// A multiplier of 1.15 gives round(0.15 × 100) = 15; multipliers below 1 give negative
			// values.
			int speedPercent = Mathf.RoundToInt((base.NetworkAvatar.moveSpeedMultiplier - 1f) * 100f);
			if (lastCheckedSpeed != speedPercent)
			{
				UpdateDamage();
			}
		}
		base.OnUpdate();
	}

	private void UpdateDamage()
	{
		if (addedDamage != 0)
		{
			base.NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -addedDamage);
		}
		int speedPercent = Mathf.RoundToInt((base.NetworkAvatar.moveSpeedMultiplier - 1f) * 100f);
		// Negative speed gives no bonus: speed 15% with a cap of 10 yields 10, while speed -20%
		// yields 0.
		addedDamage = Mathf.Clamp(speedPercent, 0, ArrayExtensions.SafeRandomAccess(magicDamageByLevel, CurrentLevelToIdx()));
		if (speedPercent > 0)
		{
			base.NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, addedDamage);
		}
		lastCheckedSpeed = speedPercent;
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		UpdateDamage();
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if (addedDamage != 0)
		{
			base.NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -addedDamage);
		}
		lastCheckedSpeed = 0;
		addedDamage = 0;
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		if (addedDamage != 0)
		{
			base.NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, -addedDamage);
		}
		int speedPercent = Mathf.RoundToInt((base.NetworkAvatar.moveSpeedMultiplier - 1f) * 100f);
		// Same recalculation as UpdateDamage, but the cap is read directly from newLevel.
		addedDamage = Mathf.Clamp(speedPercent, 0, ArrayExtensions.SafeRandomAccess(magicDamageByLevel, LevelToIdx(newLevel)));
		if (speedPercent > 0)
		{
			base.NetworkAvatar.AddCustomStat(ECustomStat.MagicDamageBonus, addedDamage);
		}
		lastCheckedSpeed = speedPercent;
	}

	private void HookDamage(int oldValue, int newValue)
	{
		string charmHUDID = GetCharmHUDID();
		string valueHUDName = charmHUDID + "_Value";
		// Zero means no bonus, so the HUD entry is removed; going from zero to nonzero creates the
		// entry before its value is set.
		if (newValue == 0)
		{
			base.NetworkAvatar.DestroyEffectHUD(valueHUDName);
			return;
		}
		if (oldValue == 0)
		{
			base.NetworkAvatar.CreateEffectHUD(valueHUD_ID, valueHUDName);
		}
		base.NetworkAvatar.SetEffectHUDValue(valueHUDName, newValue.ToString());
		if (oldValue != newValue)
		{
			base.NetworkAvatar.SetEffectHUDFlash(valueHUD_ID);
		}
	}
}
