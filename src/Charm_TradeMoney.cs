/*
 * Grants the owner money the first time it begins a trade with a given partner ID, scales the
 * amount by the MoneyDrop stat and tells the owning client how much was added. HandleTradeBegin is
 * subscribed to the server-side trade event only while the effect is enabled.
 */
using System;
using UnityEngine;

public class Charm_TradeMoney : Charm_StatusInstance
{
	public int[]			addMoneyByLevel				= new int[] { 100, 100, 100, 200 };

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string additionalValueText;
		if (!showAllLevel)
			additionalValueText = addMoneyByLevel.SafeRandomAccess(
				LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString("+0;-#");
		else
			additionalValueText = $"{addMoneyByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#")}"
			+ $"→{addMoneyByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString()}";

		return new Loc.KeywordValue[]
		{
			new Loc.KeywordValue("VALUE", additionalValueText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
		};
	}
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnTradeBeginServerside += this.HandleTradeBegin;
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnTradeBeginServerside -= HandleTradeBegin;
	}
	void HandleTradeBegin(string socialID)
	{
		if (string.IsNullOrEmpty(socialID))
			return;

		// For player avatars the partner is recorded in savableParameters, so a repeat trade with
		// the same ID pays nothing. Other avatars keep no record and are paid on every trade.
		PlayerAvatar playerAvatar = NetworkAvatar as PlayerAvatar;
		if (playerAvatar)
		{
			if (playerAvatar.savableParameters.Contains($"HaveTraded/{socialID}"))
				return;

			playerAvatar.savableParameters.Add($"HaveTraded/{socialID}");
		}

		int addValue = addMoneyByLevel.SafeRandomAccess(
			CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
		// MoneyDrop is a percentage and the bonus is truncated to an int: 100 with MoneyDrop 25
		// gives 125, and with 12.5 gives 112.
		addValue += (int)(addValue * (NetworkAvatar.GetCustomStat(ECustomStat.MoneyDrop) / 100f));

		NetworkAvatar.AddMoney(addValue);
		if (NetworkAvatar is PlayerAvatar)
		{
			// The money is already added, so a failed message is only logged and does not undo the
			// grant.
			try
			{
				NetworkAvatar.TargetSendCustomMessage(NetworkAvatar.connectionToClient, $"TradeMoneyAdded/{addValue}");
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
			}
		}
	}
}
