/*
 * Trades extra damage taken from minibosses for an all-damage bonus that grows with the dungeon's
 * miniboss kill count. While the effect is enabled, the avatar is flagged to count miniboss kills
 * and a damage hook raises incoming miniboss damage. Once per second, the update reads the capped
 * kill count from the dungeon environment. It re-applies the bonus only when that count or the
 * level index has changed. The applied bonus is kept in added so it can be taken off before a new
 * value goes on, leaving the avatar's stat with one copy.
 */
using UnityEngine;

#region
using FMODUnity;
using static Loc;
using Mirror;
#endregion

public class Charm_MiniBossFight : Charm_Basic
{
	/// <summary>
	/// Percent added to damage from miniboss origins: 20 turns a 50-damage hit into 60 in
	/// HandleDamageFromMiniboss.
	/// </summary>
	public int receiveMoreDmgFromMiniboss = 20;
	/// <summary>
	/// Bonus per counted kill, by level index: at index 1 with 3 kills the bonus is 15 * 3 = 45.
	/// </summary>
	public int[] addDamageByLevel = new int[] { 5, 15 };
	/// <summary>
	/// Amount currently added to AllDamageBonus; it is the value subtracted before each
	/// re-application and on disable.
	/// </summary>
	[SyncVar]
	public int added;

	private int currentCount;
	private int currentIdx;

	/// <summary>
	/// Polling interval for the kill count, so the dungeon lookup runs about once a second rather
	/// than every frame.
	/// </summary>
	private Timer updateTimer = new Timer(1.0f);

	public override KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel,
		bool ignoreAvatarStatus) {
		string damageText;
		if (!showAllLevel) {
			damageText = addDamageByLevel
				.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp)
				.ToString();
		} else {
			// The range view looks up maxLevel directly as an index; Clamp keeps it inside the
			// array when maxLevel exceeds its length.
			damageText = addDamageByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
			       addDamageByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp);
		}

		// Tooltip preview of the capped kill count; it stays 0 outside a dungeon or before the key
		// exists.
		int previewValue = 0;
		if (DungeonManager.Instance != null) {
			if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("MiniBossKillCount",
				    out int miniBossKillCount)) {
				miniBossKillCount = Mathf.Min(miniBossKillCount,
					KeywordDatabase.GetConstValue("miniBossKillCharmCountLimit"));
				previewValue = miniBossKillCount;
			}
		}

		return new KeywordValue[] {
			new("RECEIVE", receiveMoreDmgFromMiniboss.ToString("+0;-#") + "%", GetNegativeColor()),
			new("DAMAGE", damageText + "%", GetPositiveColor(virtualLevelOffset)),
			new("CURRENT", previewValue.ToString(), Color.yellow)
		};
	}

	protected override void OnUpdate() {
		base.OnUpdate();

		if (updateTimer.Update(Time.deltaTime)) {
			if (DungeonManager.Instance != null) {
				if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("MiniBossKillCount",
					    out int miniBossKillCount)) {
					miniBossKillCount = Mathf.Min(miniBossKillCount,
						KeywordDatabase.GetConstValue("miniBossKillCharmCountLimit"));
					// Checking the level index as well as the count makes a level change re-price
					// the bonus even with no new kill.
					if (currentCount != miniBossKillCount || currentIdx != CurrentLevelToIdx()) {
						currentIdx = CurrentLevelToIdx();
						currentCount = miniBossKillCount;

						// Old bonus comes off first: going from 2 to 3 kills at index 0 removes 10
						// and adds 15, a net of +5.
						NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -added);
						added = addDamageByLevel
							.SafeRandomAccess(currentIdx, ArrayExtensions.ERandomAccessType.Clamp) * currentCount;
						NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, added);

						string effectHUDName = GetCharmHUDID() + "_Value";
						NetworkAvatar.SetEffectHUDValue(effectHUDName, added.ToString());
						NetworkAvatar.SetEffectHUDFlash(effectHUDName);
					}
				}
			}
		}
	}

	protected override void OnEnabledEffect() {
		base.OnEnabledEffect();

		NetworkAvatar.AddCustomStatUnsafe("COUNTMINIBOSSKILL", 1);
		NetworkAvatar.OnCalculateDamage += HandleDamageFromMiniboss;

		string effectHUDName = GetCharmHUDID() + "_Value";
		NetworkAvatar.CreateEffectHUD(valueHUD_ID, effectHUDName);
	}

	protected override void OnDisabledEffect() {
		base.OnDisabledEffect();

		NetworkAvatar.AddCustomStatUnsafe("COUNTMINIBOSSKILL", -1);
		NetworkAvatar.OnCalculateDamage -= HandleDamageFromMiniboss;

		NetworkAvatar.AddCustomStat(ECustomStat.AllDamageBonus, -added);
		added = 0;
		NetworkAvatar.DestroyEffectHUD(GetCharmHUDID() + "_Value");

		// Reset to -1 so the next poll's comparison sees a change and re-applies the bonus after a
		// re-enable.
		currentIdx = -1;
	}

	private void HandleDamageFromMiniboss(DamageInstance instance) {
		if (instance.origin is UnitAvatar unit) {
			if (unit.monsterType == EMonsterType.Miniboss) {
				// The percent is converted to a fraction and the hit grows in place on the shared
				// DamageInstance.
				float amount = instance.damage * (receiveMoreDmgFromMiniboss / 100.0f);
				instance.damage += amount;
			}
		}
	}

    [HeaderAttribute("Value HUD")] public UI_EffectHUD_Basic valueHUDPrefab;
    public string valueHUD_ID;
}
