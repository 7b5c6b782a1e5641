/*
 * Lengthens or shortens the cooldown of the magic charms in the owner's inventory whose tag list
 * contains MagicTag, by the per-level amount in coolDownBonusByLevel. Whenever the charm effect is
 * refreshed while enabled, Clear takes the bonus back from the charms it touched and
 * CheckInventory rescans the inventory grid and reapplies it. Each charm it changes is recorded in
 * appliedMagicCharms. Disabling runs Clear, and a level change swaps the old level's amount for
 * the new one on the recorded charms.
 */
using System.Collections.Generic;
using UnityEngine;

public class Charm_MagicCoolDownBonusByTag : Charm_Basic
{
	public string MagicTag = "BOLT";

	public float[] coolDownBonusByLevel = new float[0];

	/// <summary>
	/// Charms that received the bonus, one entry per matching tag, so Clear and OnUpdatedLevel can
	/// subtract exactly what was added.
	/// </summary>
	private List<IMagicCharm> appliedMagicCharms = new List<IMagicCharm>();

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("PERCENT", showAllLevel ? (ArrayExtensions.SafeRandomAccess(coolDownBonusByLevel, 0).ToString("+0;-#") + "→" + ArrayExtensions.SafeRandomAccess(coolDownBonusByLevel, maxLevel).ToString()) : ArrayExtensions.SafeRandomAccess(coolDownBonusByLevel, LevelToIdx(level)).ToString("+0;-#"), Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	public override void OnCharmEffectRefreshed()
	{
		base.OnCharmEffectRefreshed();
		if (IsEffectEnabled)
		{
			// Removing first keeps the bonus from stacking on charms already counted in an earlier
			// scan.
			Clear();
			CheckInventory();
		}
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		Clear();
	}

	private void CheckInventory()
	{
		int levelIdx = CurrentLevelToIdx();
		for (sbyte x = 0; x < base.NetworkAvatar.Inventory.Width; x++)
		{
			for (sbyte y = 0; y < base.NetworkAvatar.Inventory.Height; y++)
			{
				NewItemOwnInstance newItemOwnInstance = base.NetworkAvatar.Inventory.FindItem(new ItemPosition(x, y));
				Charm_Magic charmMagic;
				if (newItemOwnInstance != null && (bool)newItemOwnInstance.Charm && ((Component)newItemOwnInstance.Charm).TryGetComponent<Charm_Magic>(out charmMagic))
				{
					// Tags are slash-separated; a charm listing MagicTag twice gets the bonus
					// twice and appears twice in the list.
					string[] charmTags = charmMagic.ContainedMagic.tags.Split('/');
					if (charmTags.Length == 0)
					{
						return;
					}
					foreach (string charmTag in charmTags)
					{
						IMagicCharm magicCharm;
						if (charmTag == MagicTag && ((Component)newItemOwnInstance.Charm).TryGetComponent<IMagicCharm>(out magicCharm))
						{
							magicCharm.AdditionalCoolTime += coolDownBonusByLevel[levelIdx];
							appliedMagicCharms.Add(magicCharm);
						}
					}
				}
			}
		}
	}

	private void Clear()
	{
		// Subtracts the amount for the current level, which matches what was added because
		// OnUpdatedLevel moves every recorded charm to the new level's amount.
		int levelIdx = CurrentLevelToIdx();
		foreach (IMagicCharm appliedMagicCharm in appliedMagicCharms)
		{
			appliedMagicCharm.AdditionalCoolTime -= coolDownBonusByLevel[levelIdx];
		}
		appliedMagicCharms.Clear();
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		foreach (IMagicCharm appliedMagicCharm in appliedMagicCharms)
		{
			// E.g. with bonuses {-1, -2} and a change from index 0 to 1, a charm's
			// AdditionalCoolTime goes from -1 to -2, starting from 0.
			int oldLevelIdx = LevelToIdx(oldLevel);
			appliedMagicCharm.AdditionalCoolTime -= coolDownBonusByLevel[oldLevelIdx];
			int newLevelIdx = LevelToIdx(newLevel);
			appliedMagicCharm.AdditionalCoolTime += coolDownBonusByLevel[newLevelIdx];
		}
	}
}
