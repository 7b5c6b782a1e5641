/*
 * Grants an all-damage bonus in proportion to the money the owner holds: every full perGold of
 * money is one step of power, worth the level's percentage. The amount added to the stat is
 * curGoldPower times a level percentage. Enable, disable, level change and money change each
 * subtract the amount that was added before applying the new one.
 */
using FMODUnity;
using UnityEngine;

public class Charm_GoldIsDamage : Charm_Basic
{
	public int[] damagePercentByLevel = new int[2] { 1, 3 };

	public int perGold = 1000;

	private int curGoldPower;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = damagePercentByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel).ToString();
		}
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("MONEY", perGold.ToString()),
			new Loc.KeywordValue("DAMAGE", value, GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		// Integer division truncates: 3500 money at 1000 per step gives power 3, which adds +9 at
		// level index 1 (3%).
		curGoldPower = NetworkAvatar.Money / perGold;
		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, curGoldPower * damagePercentByLevel.SafeRandomAccess(idx));
		NetworkAvatar.OnMoneyChanged += OnMoneyChanged;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -curGoldPower * damagePercentByLevel.SafeRandomAccess(idx));
		NetworkAvatar.OnMoneyChanged -= OnMoneyChanged;
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Removal uses the old level's percentage because that is the amount that was added. For
		// example, power 3 going from 1% to 3% subtracts 3 and then adds 9.
		int oldIdx = LevelToIdx(oldLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -curGoldPower * damagePercentByLevel.SafeRandomAccess(oldIdx));
		int newIdx = LevelToIdx(newLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, curGoldPower * damagePercentByLevel.SafeRandomAccess(newIdx));
	}

	private void OnMoneyChanged(int money)
	{
		int goldPower = money / perGold;
		if (curGoldPower != goldPower)
		{
			int idx = CurrentLevelToIdx();
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -curGoldPower * damagePercentByLevel.SafeRandomAccess(idx));
			curGoldPower = goldPower;
			NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, curGoldPower * damagePercentByLevel.SafeRandomAccess(idx));
		}
	}
}
