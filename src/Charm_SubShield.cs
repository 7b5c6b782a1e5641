/*
 * Spawns a sub-shield at the owner while the effect is enabled and destroys it on disable. The
 * shield's guard-restore time comes from restoreTimerByLevel at the current level index and is
 * rewritten whenever the level changes. The same table drives the TIME tooltip keyword. curShield
 * is the only handle to the spawned shield, so creation, level updates and teardown all go through
 * it.
 */
using static Loc;
using Mirror;
using UnityEngine;

public class Charm_SubShield : Charm_Basic
{
	// ==============================================================
	// Unique Parmeter

	public UnitSubShield subShieldPrefab;

	[Header("Sub Shield")]
	public float[] restoreTimerByLevel = new float[] { 10f, 8f, 5f }; // 쉴드 회복 시간 (복구 타이머를 낮춘다)
	public float defenseRange = 45; // 방어 각도

	private UnitSubShield curShield; // 소환된 보조쉴드

	// ==============================================================
	// BasicKeyword
	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string max;
		if (showAllLevel == false)
		{
			// The "#.#" format drops trailing zeros and keeps at most one decimal, so 10f prints
			// as "10" and 7.5f as "7.5".
			max = restoreTimerByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("#.#");
		}
		else
		{
			max = restoreTimerByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + restoreTimerByLevel.SafeRandomAccess(maxLevel).ToString("#.#");
		}
		string possibleCoin = max;

		return new Loc.KeywordValue[]
		{
			new KeywordValue(
				"TIME",
				possibleCoin,
				GetPositiveColor(virtualLevelOffset)
			)
		};
	}

	// ==============================================================
	// Monobehaviour

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		CreateSubShield();
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if (curShield != null)
		{
			Destroy(curShield.gameObject);
			// Cleared so that a level change after disable skips the shield update.
			curShield = null;
		}
	}
	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);

		var newIdx = LevelToIdx(newLevel);

		if (curShield != null)
		{
			var data = curShield.restoreGuardTimer;
			// Clamped as the tooltip lookup: a level index past restoreTimerByLevel reads its last entry.
			data.time = restoreTimerByLevel.SafeRandomAccess(newIdx);
			curShield.restoreGuardTimer = data;
		}
	}

	private void CreateSubShield()
	{
		// With no prefab nothing is spawned and curShield stays null, so later level changes and
		// disable leave shields alone.
		if (subShieldPrefab == null) return;

		curShield = Instantiate(subShieldPrefab, NetworkAvatar.transform.position, Quaternion.identity);
		// Attach, the defense angle and the restore time are applied only when Instantiate
		// returned an object.
		if (curShield)
		{
			curShield.Attach(NetworkAvatar);
			curShield.defenseRangeAngle = defenseRange;

			var idx = CurrentLevelToIdx();
			var data = curShield.restoreGuardTimer;
			data.time = restoreTimerByLevel.SafeRandomAccess(idx);
			curShield.restoreGuardTimer = data;
		}
	}
}
