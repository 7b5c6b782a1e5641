/*
 * Extends the bat charm with a fire count per level. countByLevel sets the summoned object's
 * fireCount right after the base enable creates it, and again on each level change. The tooltip
 * shows both COUNT and DAMAGE.
 */
using Mirror;
using UnityEngine;
using static Loc;
public class Charm_SummonRedPlanet : Charm_SummonGreenBat
{
	[Header("Red Planet")]
	public int[] countByLevel = new int[0];    // 발사 횟수

	// ==============================================================
	// BasicKeyword
	// COUNT : 횟수
	// DAMAGE : 피해량
	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string dmg, count;
		if (showAllLevel == false)
		{
			dmg = damageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
			count = countByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			dmg = damageByLevel.SafeRandomAccess(0).ToString() + "→" + damageByLevel.SafeRandomAccess(maxLevel);
			count = countByLevel.SafeRandomAccess(0).ToString() + "→" + countByLevel.SafeRandomAccess(maxLevel);
		}
		
		return new Loc.KeywordValue[]
		{
				new KeywordValue(
					"COUNT",
					count,
					GetPositiveColor(virtualLevelOffset)
				),
				new KeywordValue(
					"DAMAGE",
					dmg,
					GetPositiveColor(virtualLevelOffset)
				)
		};
	}

	// ==============================================================
	// Keyword Base Effect Method
	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		// The base OnEnabledEffect has already instantiated greenbatObject, so fireCount must be
		// set after that call.
		if (greenbatObject)
		{
			greenbatObject.fireCount = countByLevel.SafeRandomAccess(CurrentLevelToIdx());
		}
	}
	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		if (greenbatObject)
		{
			// Uses the new level's index, so a level-up changes the live object's fire count
			// without summoning it again.
			greenbatObject.fireCount = countByLevel.SafeRandomAccess(LevelToIdx(newLevel));
		}
	}
}
