/*
 * Applies a buff to the owner on a successful guard, with an amplification taken from the current
 * level. When onOnlyPerfectGuard is set, only a perfect guard triggers the buff. The guard handler
 * is attached only while the effect is enabled.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using FMOD.Studio;
using FMODUnity;
using Cysharp.Threading.Tasks;
using Mirror;

public class Charm_GuardBuff : Charm_Basic
{
	public bool onOnlyPerfectGuard;

	public string buffPrefabID = "GUARD_BUFF";

	public string buffKeywordID = "Buff_PerfectGuardStaff";

	public CharacterBuff buffPrefab;

	public int[] amplificationByLevel = new int[4] { 4, 8, 12, 16 };

	public GameObject activateFxPrefab;

	public GameObject inactivateFxPrefab;

	public StudioEventEmitter activateSoundEvent;

	public StudioEventEmitter inactivateSoundEvent;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = amplificationByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = amplificationByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + amplificationByLevel.SafeRandomAccess(maxLevel).ToString();
		}
		// A placeholder is used when the keyword database has no entry, so the tag text is still
		// built.
		string value2 = "UnknownKeyword";
		KeywordEntity entity = KeywordDatabase.GetEntity(buffKeywordID);
		if ((bool)entity)
		{
			value2 = entity.keyword;
		}
		// The BUFF tag embeds the same amplification text, for example "[amplified:+8]" at level
		// index 1, or the whole range when all levels are shown.
		return new Loc.KeywordValue[3]
		{
			new Loc.KeywordValue("TIME", buffPrefab.defaultDuration.ToString("0.#")),
			new Loc.KeywordValue("AMPLIFICATION", value, GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("BUFF", "<tag=" + value2 + "/[amplified:" + value + "]>")
		};
	}

	private void OnGuardSucceeded(DamageInstance damage, bool perfectGuard)
	{
		if (!onOnlyPerfectGuard || perfectGuard)
		{
			NetworkAvatar.ApplyBuff(buffPrefab, amplificationByLevel.SafeRandomAccess(CurrentLevelToIdx()));
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnGuardSucceeded += OnGuardSucceeded;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnGuardSucceeded -= OnGuardSucceeded;
	}
}
